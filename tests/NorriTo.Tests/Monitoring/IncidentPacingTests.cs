using NorriTo.Monitoring;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Monitoring;

public class IncidentPacingTests
{
    private static TimeSpan Min(double minutes) => TimeSpan.FromMinutes(minutes);

    [Fact]
    public void AnIncidentIsPacedAndItsAttentionOnlyRises()
    {
        var scope = new IncidentScope(IncidentClass.Congestion);
        // A random source of 0.5 makes the jitter neutral, so waits equal their base values.
        var policy = new ResiliencePolicy(() => 0.5);

        // Six minutes into congestion, the first try waits 1 minute at N1.
        var step = policy.Decide(scope.Tracker.Class, Min(6), tries: 1);

        Assert.Equal(new ResilienceStep(ResiliencePhase.Retry, Min(1), AttentionLevel.N1), step);
        Assert.Equal(AttentionLevel.N1, scope.Attention.Raise(step.Attention));
        // Raise returns null when the level would not rise, and Current keeps N1.
        Assert.Null(scope.Attention.Raise(AttentionLevel.N0));
        Assert.Equal(AttentionLevel.N1, scope.Attention.Current);
    }

    [Fact]
    public void DecideGivesRetrySlowHoldAndStopped()
    {
        var policy = new ResiliencePolicy(() => 0.5);

        // The backoff steps are capped at 3 minutes; the slow interval after Patience is not.
        Assert.Equal(new ResilienceStep(ResiliencePhase.Retry, Min(3), AttentionLevel.N1), policy.Decide(IncidentClass.Congestion, Min(10), 9));
        // At 31 minutes congestion has passed Patience, so the phase is Slow, waiting 5 minutes at
        // N2.
        Assert.Equal(new ResilienceStep(ResiliencePhase.Slow, Min(5), AttentionLevel.N2), policy.Decide(IncidentClass.Congestion, Min(31), 9));
        // At 120 minutes congestion stops, whatever the try count.
        Assert.Equal(ResiliencePhase.Stopped, policy.Decide(IncidentClass.Congestion, Min(120), 0).Phase);
        // Login is not capped and stops after its third try, always at N3.
        Assert.Equal(new ResilienceStep(ResiliencePhase.Retry, Min(6), AttentionLevel.N1), policy.Decide(IncidentClass.Login, Min(1), 2));
        Assert.Equal(new ResilienceStep(ResiliencePhase.Stopped, TimeSpan.Zero, AttentionLevel.N3), policy.Decide(IncidentClass.Login, Min(1), 3));
        // Classes without retries hold until their budget, then stop; Busy holds for good.
        Assert.Equal(new ResilienceStep(ResiliencePhase.Hold, TimeSpan.Zero, AttentionLevel.N3), policy.Decide(IncidentClass.Security, Min(9), 0));
        // Security's budget ends at exactly 10 minutes: 9 minutes holds, 10 stops.
        Assert.Equal(ResiliencePhase.Stopped, policy.Decide(IncidentClass.Security, Min(10), 0).Phase);
        Assert.Equal(ResiliencePhase.Hold, policy.Decide(IncidentClass.Busy, TimeSpan.FromDays(3), 0).Phase);
        // Found stops at once, with no wait.
        Assert.Equal(ResiliencePhase.Stopped, policy.Decide(IncidentClass.Found, TimeSpan.Zero, 0).Phase);
    }

    [Fact]
    public void AttentionThresholdsAndJitter()
    {
        Assert.Equal(AttentionLevel.N0, new ResiliencePolicy(() => 0.5).Decide(IncidentClass.Offline, Min(1), 0).Attention);
        // Offline reaches N2 by 15 minutes.
        Assert.Equal(AttentionLevel.N2, new ResiliencePolicy(() => 0.5).Decide(IncidentClass.Offline, Min(15), 0).Attention);
        // UnknownPage has no N1 threshold: it goes straight from N0 to N2.
        Assert.Equal(AttentionLevel.N0, new ResiliencePolicy(() => 0.5).Decide(IncidentClass.UnknownPage, TimeSpan.FromSeconds(59), 0).Attention);
        Assert.Equal(AttentionLevel.N2, new ResiliencePolicy(() => 0.5).Decide(IncidentClass.UnknownPage, Min(1), 0).Attention);
        Assert.Equal(AttentionLevel.N2, new ResiliencePolicy(() => 0.5).Decide(IncidentClass.WebView, TimeSpan.Zero, 0).Attention);
        // ±20 % jitter: 30 s becomes 24 s at the low end and 36 s at the high end.
        Assert.Equal(TimeSpan.FromSeconds(24), new ResiliencePolicy(() => 0).Decide(IncidentClass.Congestion, TimeSpan.Zero, 0).Wait);
        Assert.Equal(TimeSpan.FromSeconds(36), new ResiliencePolicy(() => 1).Decide(IncidentClass.Congestion, TimeSpan.Zero, 0).Wait);
    }

    [Fact]
    public void BusyAttentionAndLoginWaits()
    {
        // Busy attention rises with either count or age: two counts give N1, and 10 minutes give
        // N2 even at count 0.
        Assert.Equal(AttentionLevel.N0, ResiliencePolicy.BusyAttention(1, Min(9)));
        Assert.Equal(AttentionLevel.N1, ResiliencePolicy.BusyAttention(2, Min(9)));
        Assert.Equal(AttentionLevel.N2, ResiliencePolicy.BusyAttention(0, Min(10)));

        var policy = new ResiliencePolicy(() => 0.5);
        Assert.Equal(Min(3), policy.LoginRetryWait(1));
        Assert.Null(policy.LoginRetryWait(3));
        // A seeded Random keeps the test repeatable; the wait must fall between 15 and 30 s.
        var rejected = ResiliencePolicy.RejectedLoginWait(new Random(7));
        Assert.InRange(rejected, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
        // A rejected login is retried once, never twice.
        Assert.True(ResiliencePolicy.ShouldRetryRejectedLogin(1));
        Assert.False(ResiliencePolicy.ShouldRetryRejectedLogin(2));
    }
}
