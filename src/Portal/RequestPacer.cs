/*
 * Spaces calls so that each WaitAsync returns at least minimumGapSeconds after the previous one
 * returned, timed by a monotonic stopwatch.
 */
namespace NorriTo.Portal;

public sealed class RequestPacer
{
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private TimeSpan? lastRequestAt;

    public async Task WaitAsync(double minimumGapSeconds = 0.5)
    {
        if (lastRequestAt is { } last)
        {
            var elapsed = clock.Elapsed - last;
            var remaining = TimeSpan.FromSeconds(minimumGapSeconds) - elapsed;
            // Example: with a 0.5 s gap and 0.2 s elapsed, it waits 0.3 s. The first call never
            // waits.
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        }
        lastRequestAt = clock.Elapsed;
    }
}
