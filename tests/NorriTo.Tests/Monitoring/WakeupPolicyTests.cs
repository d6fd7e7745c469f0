using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class WakeupPolicyTests
{
    private static readonly DateTime Now = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every wake is found at Now; a negative expiry gives one that has already expired.
    /// </summary>
    private static NetworkWake Wake(string episode, int expiresInMinutes = 5) =>
        new(episode, Now, Now.AddMinutes(expiresInMinutes));

    [Fact]
    public void AQueuedWakeFallsDueAfterTheProbeFloorAndIsTakenOnce()
    {
        var policy = new WakeupPolicy();

        Assert.Equal(WakeVerdict.Queued, policy.Offer(Wake("e1"), Now, WakeMonitorState.Waiting));
        // The default probe floor is 20 s: a probe 5 s ago leaves 15 s.
        Assert.Equal(TimeSpan.FromSeconds(15), policy.TimeUntilDue(Now, WakeMonitorState.Waiting, lastProbeUtc: Now.AddSeconds(-5)));
        // With no previous probe, the wake is due at once.
        Assert.Equal(TimeSpan.Zero, policy.TimeUntilDue(Now, WakeMonitorState.Waiting, lastProbeUtc: null));
        Assert.Equal("e1", policy.Take(Now)?.Episode);
        Assert.Null(policy.Take(Now));
    }

    [Fact]
    public void RepeatedExpiredAndInactiveWakesAreIgnored()
    {
        var policy = new WakeupPolicy();
        policy.Offer(Wake("e1"), Now, WakeMonitorState.Waiting);

        // Repeats are detected before the state is checked, so even a Stopped monitor reports
        // IgnoredRepeated.
        Assert.Equal(WakeVerdict.IgnoredRepeated, policy.Offer(Wake("e1"), Now, WakeMonitorState.Stopped));
        Assert.Equal(WakeVerdict.IgnoredExpired, policy.Offer(Wake("e2", -1), Now, WakeMonitorState.Waiting));
        Assert.Equal(WakeVerdict.IgnoredInactive, policy.Offer(Wake("e3"), Now, WakeMonitorState.Inactive));
        // An inactive rejection is not remembered: the episode can be queued later.
        Assert.Equal(WakeVerdict.Queued, policy.Offer(Wake("e3"), Now, WakeMonitorState.Waiting));
    }

    [Fact]
    public void APendingWakeWaitsOutBusyAndDropsWhenItWouldExpire()
    {
        var policy = new WakeupPolicy(probeFloor: TimeSpan.FromMinutes(2));
        policy.Offer(Wake("e1", expiresInMinutes: 1), Now, WakeMonitorState.Waiting);

        // Busy defers the wake without dropping it.
        Assert.Null(policy.TimeUntilDue(Now, WakeMonitorState.Busy, lastProbeUtc: null));
        Assert.True(policy.HasPending);
        // The floor would put the probe past the expiry, so the wake is dropped.
        Assert.Null(policy.TimeUntilDue(Now, WakeMonitorState.Waiting, lastProbeUtc: Now));
        Assert.False(policy.HasPending);

        policy.Offer(Wake("e2"), Now, WakeMonitorState.Waiting);
        // Taking a wake after its expiry returns nothing.
        Assert.Null(policy.Take(Now.AddMinutes(6)));
    }
}
