using NorriTo.Telemetry;

namespace NorriTo.Monitoring;

/// <summary>One active monitoring run for a service (session-scoped).</summary>
public sealed class MonitorRun
{
    /// <summary>
    /// Required at creation and fixed for the run's lifetime.
    /// </summary>
    public required string ServiceId { get; init; }
    public required MonitorOptions Options { get; init; }
    public required IMonitorScheduler Scheduler { get; init; }
    public DateTime? LastProbeUtc { get; set; }
    public MonitorState State { get; set; } = MonitorState.Idle;
    public int ProbeCount { get; set; }
    public int Failures { get; set; }
    /// <summary>
    /// Read by MonitorDecider.Decide to turn a Login or unclassified page into a refresh instead of
    /// another re-login.
    /// </summary>
    public bool JustReLoggedIn { get; set; }
    /// <summary>Test hook: skip the next scheduled delay (runs confirm back-to-back).</summary>
    public bool SkipNextDelay { get; set; }
    /// <summary>
    /// Built with MonitorPolicy.MaxReLoginsPerHour; what the budget counts is defined by ReLoginBudget.
    /// </summary>
    public ReLoginBudget Budget { get; } = new(MonitorPolicy.MaxReLoginsPerHour);
    /// <summary>
    /// Owned by the run; cancelling it signals the run to end.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();
    /// <summary>
    /// Fixed at construction; SessionStartedUtc is the value that moves with each new session.
    /// </summary>
    public DateTime StartedUtc { get; } = DateTime.UtcNow;

    /// <summary>
    /// Short per-run identity (8 hex characters), generated at run start and
    /// stable for the run's lifetime. A fresh run gets a fresh id.
    /// </summary>
    public string RunId { get; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The current session's start time, used for the session age in the run
    /// log. Keep using <see cref="StartedUtc"/> for the run's overall runtime.
    /// </summary>
    public DateTime SessionStartedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Per-run retry pacing and attempt accounting; fresh per run.</summary>
    public WakeupPolicy Wakeups { get; } = new();
    /// <summary>
    /// Wakes the run loop out of its scheduled delay when a network
    /// connection transition arrives, so recovery doesn't sit out a long
    /// probe interval.
    /// </summary>
    public SemaphoreSlim WakeSignal { get; } = new(0);
    /// <summary>
    /// Null until a network client is attached to the run.
    /// </summary>
    public NetworkClient? Net { get; set; }
    /// <summary>
    /// Null until a connection state has been recorded.
    /// </summary>
    public NetworkConnectionState? NetAnnounced { get; set; }
    /// <summary>Whole-run incidents.</summary>
    public IncidentScope? Incident { get; set; }
    /// <summary>Busy-page incident.</summary>
    public IncidentScope? BusyIncident { get; set; }
    /// <summary>Busy-page probes seen in a row; reset on every non-busy probe.</summary>
    public int BusyMissed { get; set; }
    /// <summary>
    /// A plain counter starting at zero; nothing here resets or limits it.
    /// </summary>
    public int SecurityStrikes { get; set; }
    /// <summary>
    /// Created with a null argument and kept for the whole run.
    /// </summary>
    public ResiliencePolicy Policy { get; } = new(null);
    /// <summary>Deadline of the run.</summary>
    public DateTime DeadlineUtc { get; set; }
    /// <summary>Headed WebView disposals since login.</summary>
    public int WebViewRecreations { get; set; }

    /// <summary>The single dedicated recovery task.</summary>
    public Task? RecoveryTask { get; set; }

    /// <summary>
    /// Smoothed device-clock-vs-site-Date skew (device − site, ms), exposed
    /// for diagnostics. Null until the first page Date is observed this run.
    /// </summary>
    public long? SkewMs { get; set; }

    /// <summary>
    /// The per-consulate safe id, e.g. "madrid". Null until resolved.
    /// </summary>
    public string? Consulate { get; set; }

    /// <summary>True unless the run has reached one of its final states.</summary>
    public bool Active => State is not (MonitorState.Found or MonitorState.Stopped);
    /// <summary>
    /// Whole-run identity shared by every restart, login, incident and stop in
    /// this run; only a new run gets a new id.
    /// </summary>
    public string IncidentRunId { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The last known named network state ("recovering", "paused", "online",
    /// "unknown").
    /// </summary>
    public string NetState { get; set; } = "unknown";
}
