/*
 * Filters network wake signals and schedules a probe for the one kept. Offer drops repeated,
 * expired or inactive-state signals and keeps the newest accepted one as pending, replacing any
 * earlier one. TimeUntilDue works out the wait, keeping at least the probe floor since the last
 * probe. Take then hands the signal over once.
 */
namespace NorriTo.Monitoring;

/// <summary>Чисте ядро пробудження від мережі. Стан <c>seen</c>/<c>pending</c> не потокобезпечний.</summary>
public sealed class WakeupPolicy(TimeSpan? probeFloor = null)
{
    public const int RememberedEpisodes = 20;

    public static readonly TimeSpan DefaultProbeFloor = TimeSpan.FromSeconds(20);

    private readonly TimeSpan probeFloor = probeFloor ?? DefaultProbeFloor;
    private NetworkWake? pending;
    private readonly Queue<string> seen = new();

    public TimeSpan ProbeFloor => probeFloor;

    public bool HasPending => pending != null;

    public WakeVerdict Offer(NetworkWake wake, DateTime nowUtc, WakeMonitorState state)
    {
        // Episodes are recorded only when queued, so one first refused as expired or inactive can
        // still be queued later.
        if (seen.Contains(wake.Episode)) return WakeVerdict.IgnoredRepeated;
        if (nowUtc > wake.ExpiresAtUtc) return WakeVerdict.IgnoredExpired;
        if (state is WakeMonitorState.Inactive or WakeMonitorState.Stopped) return WakeVerdict.IgnoredInactive;

        // Only the last 20 queued episodes are remembered; older ones may be accepted again.
        seen.Enqueue(wake.Episode);
        while (seen.Count > RememberedEpisodes) seen.Dequeue();
        pending = wake;
        return WakeVerdict.Queued;
    }

    /// <summary>
    /// Скільки чекати до проби (0 — негайно). Stopped або сплилий термін скидає pending;
    /// у зайнятому чи неактивному стані — null без скидання.
    /// </summary>
    public TimeSpan? TimeUntilDue(DateTime nowUtc, WakeMonitorState state, DateTime? lastProbeUtc)
    {
        if (pending == null) return null;
        if (state == WakeMonitorState.Stopped || nowUtc > pending.ExpiresAtUtc)
        {
            pending = null;
            return null;
        }
        if (state is WakeMonitorState.Busy or WakeMonitorState.Inactive) return null;

        // Example: last probe 12:00:00, floor 20 s, now 12:00:05 gives 15 s; with no earlier probe
        // the wait is zero.
        var wait = lastProbeUtc is { } last ? last + probeFloor - nowUtc : TimeSpan.Zero;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        // A probe that would fall after expiry is dropped rather than scheduled.
        if (nowUtc + wait > pending.ExpiresAtUtc)
        {
            pending = null;
            return null;
        }
        return wait;
    }

    public NetworkWake? Take(DateTime nowUtc)
    {
        var wake = pending;
        pending = null;
        // Pending is cleared even when the signal has expired, in which case null is returned.
        return wake is not null && nowUtc <= wake.ExpiresAtUtc ? wake : null;
    }

    public void Clear() => pending = null;
}
