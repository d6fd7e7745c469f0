namespace NorriTo.Monitoring;

/// <summary>
/// The bounds of the monitoring schedule. <see cref="Normalize"/> clamps any
/// configured range onto them, so no configured value can breach the floor.
/// </summary>
public static class MonitorPolicy
{
    /// <summary>The shortest ordinary wait between two checks.</summary>
    public static readonly System.TimeSpan HardFloor = System.TimeSpan.FromMinutes(2);

    /// <summary>The shortest wait when a check is anchored just after the top
    /// of the hour.</summary>
    public static readonly System.TimeSpan HourAnchorFloor = System.TimeSpan.FromSeconds(20);

    /// <summary>Longest interval a configured range may reach.</summary>
    public static readonly System.TimeSpan Ceiling = System.TimeSpan.FromMinutes(25);

    /// <summary>
    /// DefaultMin equals HardFloor, so the default range passes through Normalize unchanged.
    /// </summary>
    public static readonly System.TimeSpan DefaultMin = System.TimeSpan.FromMinutes(2);
    public static readonly System.TimeSpan DefaultMax = System.TimeSpan.FromMinutes(5);
    public const int MaxReLoginsPerHour = 5;

    /// <summary>How long to wait out an anti-automation challenge before the
    /// host may reload. A challenge is never click-solved.</summary>
    public static readonly System.TimeSpan ChallengeWait = System.TimeSpan.FromMinutes(10);

    /// <summary>A session older than this is suspicious.</summary>
    public static readonly System.TimeSpan SuspiciousSessionAge = System.TimeSpan.FromMinutes(20);

    /// <summary>Default length of one monitoring run.</summary>
    public static readonly System.TimeSpan DefaultMaxDuration = System.TimeSpan.FromHours(12);

    /// <summary>Clamp the user's range onto the only legal schedule: between
    /// <see cref="HardFloor"/> and <see cref="Ceiling"/>, with the maximum at
    /// least a minute above the minimum where the ceiling allows.</summary>
    public static MonitorOptions Normalize(System.TimeSpan min, System.TimeSpan max, bool allowReLogin)
    {
        // The steps run in this order so the floor is applied first and the ceiling last. The
        // final step keeps min no greater than max.
        if (min < HardFloor) min = HardFloor;
        if (min > Ceiling) min = Ceiling;
        // This keeps at least a one-minute band where possible. For example, a 3 to 3 minute range
        // becomes 3 to 4 minutes.
        if (max < min + System.TimeSpan.FromMinutes(1)) max = min + System.TimeSpan.FromMinutes(1);
        if (max > Ceiling) max = Ceiling;
        // When min is clamped to the ceiling, max also ends at 25 minutes, so both become 25
        // minutes and the band is zero.
        if (max < min) min = max;

        return new MonitorOptions(min, max, DefaultMaxDuration, allowReLogin);
    }
}

public sealed record MonitorOptions(
    System.TimeSpan MinInterval,
    System.TimeSpan MaxInterval,
    System.TimeSpan MaxDuration,
    bool AllowReLogin);

/// <summary>
/// Decides the next delay. Pure of I/O, so it is unit-testable offline.
///
/// The wait is drawn at random inside the configured range, backs off on
/// failures, and otherwise lines up with the top of the hour.
/// </summary>
public sealed class LocalMonitorScheduler : IMonitorScheduler
{
    private readonly MonitorOptions options;
    private readonly System.Func<double> random;
    private readonly System.Func<System.DateTime> utcNow;

    public LocalMonitorScheduler(MonitorOptions options, System.Func<double>? random = null, System.Func<System.DateTime>? utcNow = null)
    {
        this.options = options;
        this.random = random ?? (() => System.Random.Shared.NextDouble());
        this.utcNow = utcNow ?? (() => System.DateTime.UtcNow);
    }

    /// <summary>
    /// The measured device-minus-server skew (see <see cref="ClockSkew.Measure"/>).
    /// When positive — a device running ahead — an anchored wake is padded by it;
    /// a negative skew adds nothing.
    /// </summary>
    public System.TimeSpan ClockSkew { get; set; } = System.TimeSpan.Zero;

    public System.TimeSpan NextDelay(int consecutiveFailures)
    {
        // Base wait inside the user's range.
        var span = options.MaxInterval - options.MinInterval;
        // The random value is clamped to the range 0 to 1, so an injected generator cannot push
        // the base wait outside the min and max.
        var delay = options.MinInterval + System.TimeSpan.FromTicks((long)(span.Ticks * System.Math.Clamp(random(), 0, 1)));

        // Occasionally sit well outside the band entirely.
        if (random() < 0.1)
            delay += System.TimeSpan.FromTicks((long)(options.MaxInterval.Ticks * 0.5 * System.Math.Clamp(random(), 0, 1)));

        // Back off after failures: the wait doubles, at most four times.
        for (var i = 0; i < System.Math.Min(consecutiveFailures, 4); i++) delay += delay;

        // Anchoring applies only when there are no failures, so a backed-off wait is never pulled
        // forward to the top of the hour.
        var anchored = false;
        if (consecutiveFailures == 0)
            delay = PlanAroundTopOfHour(delay, out anchored);
        // An anchored wake may be as short as HourAnchorFloor (20 s). Every other wait is raised
        // to HardFloor (2 min).
        if (!anchored && delay < MonitorPolicy.HardFloor) delay = MonitorPolicy.HardFloor;

        // Every result, backoff included, is capped at 30 minutes. For example, 5 minutes doubled
        // four times would be 80 minutes, which becomes 30.
        var cap = System.TimeSpan.FromMinutes(30);
        return delay > cap ? cap : delay;
    }

    /// <summary>
    /// When the next top of the hour is within reach, wake just after it;
    /// otherwise keep the wait short enough to leave room for that wake.
    /// </summary>
    private System.TimeSpan PlanAroundTopOfHour(System.TimeSpan delay, out bool anchored)
    {
        anchored = false;
        var now = utcNow();
        // This builds the start of the current UTC hour and adds one hour. For example, at
        // 10:57:30 the top of the hour is 2.5 minutes away.
        var untilTop = new System.DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, System.DateTimeKind.Utc).AddHours(1) - now;
        // lastSafe is the latest wait that still leaves a full HardFloor before the top of the
        // hour.
        var lastSafe = untilTop - MonitorPolicy.HardFloor;

        // The wake is anchored when the top of the hour is within MaxInterval, or when even the
        // shortest wait would leave less than a floor before it.
        if (untilTop <= options.MaxInterval || lastSafe <= options.MinInterval)
        {
            anchored = true;
            // The padding is 1 to 4 s, plus any positive skew, so the wake lands after the
            // server's top of the hour.
            var padding = System.TimeSpan.FromSeconds(1 + 3 * System.Math.Clamp(random(), 0, 1))
                + (this.ClockSkew > System.TimeSpan.Zero ? this.ClockSkew : System.TimeSpan.Zero);
            var wake = untilTop + padding;
            return wake < MonitorPolicy.HourAnchorFloor ? MonitorPolicy.HourAnchorFloor : wake;
        }

        if (delay <= lastSafe) return delay;
        // When the drawn wait would overshoot lastSafe, a fresh wait is redrawn between
        // MinInterval and lastSafe.
        return options.MinInterval + System.TimeSpan.FromTicks((long)((lastSafe - options.MinInterval).Ticks * System.Math.Clamp(random(), 0, 1)));
    }
}

/// <summary>
/// At most <c>limit</c> re-logins in any rolling 60 minutes.
/// </summary>
public sealed class ReLoginBudget
{
    private readonly int limit;
    /// <summary>
    /// Times are enqueued in call order, so the oldest use is always at the front for Trim.
    /// </summary>
    private readonly System.Collections.Generic.Queue<System.DateTime> uses = new();

    public ReLoginBudget(int limit = MonitorPolicy.MaxReLoginsPerHour)
    {
        this.limit = limit;
    }

    public bool CanConsume(System.DateTime nowUtc)
    {
        Trim(nowUtc);
        return uses.Count < limit;
    }

    public bool TryConsume(System.DateTime nowUtc)
    {
        Trim(nowUtc);
        // A refused attempt records nothing, so only granted re-logins count against the limit.
        if (uses.Count >= limit) return false;
        uses.Enqueue(nowUtc);
        return true;
    }

    // Forget uses that have left the rolling hour.
    private void Trim(System.DateTime nowUtc)
    {
        // A use leaves the window exactly 60 minutes later, because the comparison uses >=. This
        // assumes nowUtc never goes backwards between calls.
        while (uses.Count > 0 && nowUtc - uses.Peek() >= System.TimeSpan.FromHours(1))
            uses.Dequeue();
    }
}
