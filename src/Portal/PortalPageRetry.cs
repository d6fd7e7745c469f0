namespace NorriTo.Portal;

/// <summary>
/// Decides when a plain portal page read is worth retrying once the navigation has already failed.
/// </summary>
public static class PortalPageRetry
{
    /// <summary>The wait before each retry in whole seconds; the last one is used for any later attempt.</summary>
    private static readonly int[] DelaySeconds = [2, 3, 5, 8, 13, 20];

    /// <summary>
    /// Six attempts in all, one per listed delay.
    /// </summary>
    public static int MaxAttempts => DelaySeconds.Length;

    public static bool IsEligible(Uri uri, bool isPost) =>
        !isPost
        && PortalUrls.IsPortalHost(uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && !BookingNavigationRetry.IsBookingPage(uri)
        && !PortalUrls.IsLogOff(uri)
        && !uri.AbsolutePath.TrimEnd('/').Equals("/pingid", StringComparison.OrdinalIgnoreCase);

    public static bool IsFailure(bool navigationSucceeded, bool canceled, int httpStatusCode) =>
        !canceled
        && (httpStatusCode >= 500
            || httpStatusCode == 403
            || httpStatusCode == 408
            || httpStatusCode == 429
            || (!navigationSucceeded && httpStatusCode == 0));

    /// <summary>
    /// Delay(0) is 2 seconds and Delay(5) is 20; higher counts stay at 20 and negative ones clamp
    /// to 2.
    /// </summary>
    public static TimeSpan Delay(int attemptsDone) =>
        TimeSpan.FromSeconds(
            DelaySeconds[Math.Clamp(attemptsDone, 0, DelaySeconds.Length - 1)]);
}
