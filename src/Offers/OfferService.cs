using System.Net.Http.Headers;
using System.Text;
using NorriTo.Storage;

namespace NorriTo.Offers;

/// Fetches the offer document (contract v1) and keeps the last good one on disk, so an offer
/// survives a flaky network.
///
/// Offline is not an error: no network or a bad document simply means no offer this time, and the
/// last validated document is used instead. Failures are swallowed on purpose — an offer must never
/// crash, block, or delay the app.
public sealed class OfferService
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly string _cachePath;
    private readonly TimeProvider _clock;
    private readonly string _url;
    private readonly TimeSpan _timeout;
    private readonly bool _allowAnyHost;

    public OfferService(
        HttpClient http,
        string cachePath,
        TimeProvider clock,
        string? url = null,
        TimeSpan? timeout = null,
        bool allowAnyHost = false)
    {
        _http = http;
        _cachePath = cachePath;
        _clock = clock;
        _url = url ?? OfferEndpoints.Url;
        _timeout = timeout ?? DefaultTimeout;
        _allowAnyHost = allowAnyHost;
    }

    public static string DefaultCachePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorriTo", "offer.cache.json");

    public static OfferService CreateDefault(HttpClient http) =>
        new(http, DefaultCachePath(), TimeProvider.System);

    public async Task<OfferToShow?> GetAsync(string? language, CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        var document = await FetchAsync(ct).ConfigureAwait(false);

        // Only a document that parses is cached, so a bad download never overwrites the last good
        // copy.
        if (document is not null && OfferRules.Parse(document) is { } fresh)
        {
            SaveCache(document);
            // The fresh document is resolved even when it is inactive; the cache is not consulted
            // then.
            return OfferRules.Resolve(fresh, language, now);
        }

        return OfferRules.Resolve(OfferRules.Parse(LoadCache()), language, now);
    }

    private async Task<string?> FetchAsync(CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(_url, UriKind.Absolute, out var uri) || !IsAllowedSource(uri)) return null;

            // A per-request CTS, never HttpClient.Timeout — the client is shared.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Cancels after 3 seconds by default, or earlier when the caller's token fires.
            cts.CancelAfter(_timeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            // Redirects are followed by default, and a final URL off the allowlist is refused.
            var finalUri = response.RequestMessage?.RequestUri;
            // RequestMessage.RequestUri reflects the last hop after redirects, so the allowlist
            // covers the final source.
            if (finalUri is not null && !IsAllowedSource(finalUri)) return null;

            // A declared oversize length fails fast; an absent header falls through to the bounded
            // read below.
            if (response.Content.Headers.ContentLength is > OfferRules.MaxBytes) return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // One byte past the limit lets the loop detect an oversized body without reading it
            // all.
            var buffer = new byte[OfferRules.MaxBytes + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), cts.Token).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
            if (total > OfferRules.MaxBytes) return null;

            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        catch (Exception)
        {
            // Timeout, DNS, TLS, cancellation — all just "no offer this time".
            return null;
        }
    }

    /// Debug test servers only: http is allowed on loopback, and the host allowlist is off so a
    /// test can serve from 127.0.0.1. Production never sets _allowAnyHost.
    private bool IsAllowedSource(Uri uri)
    {
        // Test mode still refuses plain http to any non-loopback host.
        if (_allowAnyHost)
            return uri.Scheme == Uri.UriSchemeHttps ||
                   (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

        return uri.Scheme == Uri.UriSchemeHttps &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               OfferRules.IsAllowedHost(uri.IdnHost);
    }

    private string? LoadCache()
    {
        try
        {
            return File.Exists(_cachePath) ? File.ReadAllText(_cachePath, Encoding.UTF8) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SaveCache(string json)
    {
        try
        {
            // The cache is written whole or not at all, so a crash cannot leave a half file that
            // would then fail Parse.
            AtomicFile.WriteAllText(_cachePath, json);
        }
        catch (Exception)
        {
            // A read-only disk costs at most a missed offer on the next offline run.
        }
    }
}
