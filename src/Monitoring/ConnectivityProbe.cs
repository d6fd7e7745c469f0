/*
 * Reports reachability by sending a GET to /v1/status under an eight-second limit linked to the
 * caller's token, counting any response, even an error status, as online.
 */
namespace NorriTo.Monitoring;

/// Health probe covering DNS, TCP, TLS, HTTP response and timeout — the web API's
/// unauthenticated /v1/status is the cheapest full round-trip.
public static class ConnectivityProbe
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    public static async Task<bool> IsOnlineAsync(
        HttpClient http,
        string baseUrl,
        CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            // ResponseHeadersRead completes once headers arrive, so the body is never downloaded.
            using var response = await http
                .GetAsync(baseUrl.TrimEnd('/') + "/v1/status",
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token)
                .ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; the internal timer's cancellation
            // falls through to the next catch and yields false.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            return false;
        }
    }
}
