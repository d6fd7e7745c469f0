using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class MonitorRunTests
{
    [Fact]
    public void ARunHoldsItsScheduleBudgetWakesAndPolicyUntilItEnds()
    {
        var options = MonitorPolicy.Normalize(TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), allowReLogin: true);
        var now = new DateTime(2026, 12, 13, 10, 10, 0, DateTimeKind.Utc);
        // A random source of 0 picks the bottom of the range, so the first delay is exactly the
        // 2-minute minimum.
        var run = new MonitorRun
        {
            ServiceId = "4996",
            Options = options,
            Scheduler = new LocalMonitorScheduler(options, () => 0, () => now),
        };

        Assert.True(run.Active);
        Assert.Equal(TimeSpan.FromMinutes(2), run.Scheduler.NextDelay(run.Failures));
        // Six attempts within one instant, five succeed: with re-login allowed the run's budget
        // holds five per hour.
        Assert.Equal(5, Enumerable.Range(0, 6).Count(_ => run.Budget.TryConsume(now)));
        // A wake offered while the run is Waiting is queued.
        Assert.Equal(WakeVerdict.Queued, run.Wakeups.Offer(new NetworkWake("e", now, now.AddMinutes(5)), now, WakeMonitorState.Waiting));
        Assert.Equal(ResiliencePhase.Retry, run.Policy.Decide(IncidentClass.Offline, TimeSpan.Zero, 0).Phase);

        run.State = MonitorState.Found;
        // Found and Stopped both end the run.
        Assert.False(run.Active);
        run.State = MonitorState.Stopped;
        Assert.False(run.Active);
    }
}
