using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class SchedulingTests
{
    private static TimeSpan Min(double minutes) => TimeSpan.FromMinutes(minutes);

    private static LocalMonitorScheduler At(int minute, int second = 0) => new(
        MonitorPolicy.Normalize(Min(2), Min(5), allowReLogin: true),
        random: () => 0.5,
        utcNow: () => new DateTime(2026, 12, 13, 10, minute, second, DateTimeKind.Utc));

    [Fact]
    public void ANormalizedRangeGivesAWaitInsideIt()
    {
        // Half-way through 2..5 minutes, far from the top of the hour.
        Assert.Equal(Min(3.5), At(10).NextDelay(0));
    }

    [Theory]
    [InlineData(1, 0, 2, 3)]
    [InlineData(3, 3, 3, 4)]
    [InlineData(30, 40, 25, 25)]
    [InlineData(10, 40, 10, 25)]
    public void NormalizeClampsTheRange(double min, double max, double expectedMin, double expectedMax)
    {
        var options = MonitorPolicy.Normalize(Min(min), Min(max), allowReLogin: false);

        Assert.Equal((Min(expectedMin), Min(expectedMax)), (options.MinInterval, options.MaxInterval));
    }

    [Fact]
    public void TheSchedulerAnchorsOnTheTopOfTheHourBacksOffAndCaps()
    {
        // Two minutes before the hour: wake 1 + 3·0.5 s after it.
        Assert.Equal(Min(2) + TimeSpan.FromSeconds(2.5), At(58).NextDelay(0));
        // One second before the hour: the anchored floor of 20 s.
        Assert.Equal(MonitorPolicy.HourAnchorFloor, At(59, 59).NextDelay(0));
        // Failures double the wait and are never anchored.
        Assert.Equal(Min(14), At(58).NextDelay(2));
        // 3.5 minutes doubled four times is past the 30-minute cap.
        Assert.Equal(Min(30), At(10).NextDelay(9));
    }

    [Fact]
    public void TheReLoginBudgetCountsARollingHour()
    {
        var budget = new ReLoginBudget(limit: 2);
        var start = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

        Assert.True(budget.TryConsume(start));
        Assert.True(budget.TryConsume(start.AddMinutes(30)));
        Assert.False(budget.TryConsume(start.AddMinutes(59)));
        Assert.False(budget.CanConsume(start.AddMinutes(59)));
        Assert.True(budget.TryConsume(start.AddMinutes(60)));
        Assert.False(budget.CanConsume(start.AddMinutes(89)));
    }
}
