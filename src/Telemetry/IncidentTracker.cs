using NorriTo.Monitoring;

namespace NorriTo.Telemetry;

/// <summary>Accumulates the technical trail of one run's final event and closes it into an <see cref="Incident"/>.</summary>
public sealed class IncidentTracker
{
    private readonly Func<DateTime> utcNow;
    private readonly List<long> durations = [];
    private readonly Dictionary<string, int> statuses = [];
    private readonly List<string> errors = [];

    public IncidentTracker(IncidentClass cls, Func<DateTime>? utcNow = null)
    {
        Class = cls;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        // The start time is read through the injected clock, so tests can fix both StartedUtc and
        // Elapsed.
        StartedUtc = this.utcNow();
    }

    public IncidentClass Class { get; }

    public DateTime StartedUtc { get; }

    public int Tries { get; private set; }

    public AttentionLevel Attention { get; private set; }

    public TimeSpan Elapsed => utcNow() - StartedUtc;

    public void CountTry() => Tries++;

    /// <summary>Attention only ever rises within the contract order (Low &lt; High &lt; Critical).</summary>
    public void RaiseAttention(AttentionLevel level)
    {
        if (level > Attention)
        {
            Attention = level;
        }
    }

    public void RecordRequest(long durationMs, int httpStatus = 0)
    {
        // Negative durations are clamped to zero so they cannot pull the median below zero.
        durations.Add(Math.Max(0, durationMs));
        if (httpStatus is >= 100 and <= 599)
        {
            var key = httpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A status already counted keeps counting; a new code is counted only while fewer than
            // MaxStatusKeys distinct codes exist.
            if (statuses.ContainsKey(key) || statuses.Count < IncidentFormat.MaxStatusKeys)
            {
                statuses[key] = statuses.GetValueOrDefault(key) + 1;
            }
        }
    }

    public void RecordError(string? typeName)
    {
        var safe = IncidentFormat.SafeErrorName(typeName);
        // Errors are deduplicated and capped at MaxErrors, in order of first appearance.
        if (safe is not null && !errors.Contains(safe) && errors.Count < IncidentFormat.MaxErrors)
        {
            errors.Add(safe);
        }
    }

    public Incident Close(string outcome, IncidentContext context)
    {
        // The median is the upper middle for even counts, e.g. durations 10, 20, 30, 40 give 30.
        var sorted = durations.OrderBy(d => d).ToList();
        return new Incident
        {
            T = StartedUtc,
            End = outcome == "open" ? null : utcNow(),
            Cls = IncidentFormat.ClassName(Class),
            Out = outcome,
            Att = (int)Attention,
            Tries = Math.Min(Tries, 1000),
            ReqN = sorted.Count,
            ReqP50Ms = sorted.Count == 0 ? 0 : sorted[sorted.Count / 2],
            ReqMaxMs = sorted.Count == 0 ? 0 : sorted[^1],
            Status = new Dictionary<string, int>(statuses),
            Err = new List<string>(errors),
            Net = context.Net,
            SessAge = Math.Max(0, context.SessionAgeMinutes),
            SkewMs = context.SkewMs,
            App = context.App,
            Os = IncidentFormat.SafeVersionText(context.Os),
            Wv2 = IncidentFormat.SafeVersionText(context.Wv2),
            Mode = context.Mode,
            Svc = new string(context.ServiceId.Where(char.IsAsciiDigit).Take(8).ToArray()),
            Cons = context.Consulate,
            Run = context.Run,
            Log = IncidentLogFilter.Clean(context.LogLines),
        };
    }
}
