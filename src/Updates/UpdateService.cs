using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NorriTo.Licensing;
using NorriTo.Storage;

namespace NorriTo.Updates;

/// <summary>
/// Fetches, verifies and decides, silently.
///
/// The fallback is the cached manifest -- the last one that really verified. Content that does not
/// verify, or is older than the cached one, never overwrites the cache.
/// When everything fails, the app keeps running and Required is never decided out of nothing.
/// </summary>
public sealed class UpdateService
{
    /// <summary>A manifest is a few kilobytes; anything above this is refused without parsing it.</summary>
    public const int MaxManifestBytes = 64 * 1024;

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    private readonly HttpClient _http;
    private readonly string _cachePath;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly string _url;
    private readonly TimeSpan _timeout;
    private readonly bool _allowAnyHost;

    public UpdateService(HttpClient http, string cachePath, IReadOnlyDictionary<string, string> keys,
                         string? url = null, TimeSpan? timeout = null, bool allowAnyHost = false)
    {
        _http = http;
        _cachePath = cachePath;
        _keys = keys;
        _url = url ?? UpdateEndpoints.Url;
        _timeout = timeout ?? DefaultTimeout;
        _allowAnyHost = allowAnyHost;
    }

    public static string DefaultCachePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorriTo", "update.cache.json");

    /// <summary>
    /// The default service. Allowed hosts are only relaxed when the endpoint has been overridden.
    /// </summary>
    public static UpdateService CreateDefault(HttpClient http)
        => new(http, DefaultCachePath(), UpdateKeys.All, allowAnyHost: UpdateEndpoints.IsOverridden);

    /// <summary>
    /// Tries the mirror and falls back to the last verified manifest. The Reachable flag it
    /// carries is what the UI shows honestly, and the manifest is the only thing it trusts.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(AppVersion current, string? channel, CancellationToken ct = default)
    {
        try
        {
            // A missing or unreadable cache becomes an empty string, which fails verification and
            // leaves cached null.
            var cached = UpdateManifestVerifier.Verify(LoadCache() ?? string.Empty, _keys).Manifest;
            UpdateManifest? manifest = cached;
            var reachable = false;

            var json = await FetchAsync(ct).ConfigureAwait(false);
            if (json != null)
            {
                var verification = UpdateManifestVerifier.Verify(json, _keys);
                var downloaded = verification.Manifest;
                // A downloaded manifest with a lower sequence than the cache is dropped, so a
                // replayed older one cannot downgrade the decision.
                if (downloaded != null && UpdateRules.IsNotOlder(downloaded, cached))
                {
                    manifest = downloaded;
                    // Reachable is true only when fresh content verified and was accepted; a
                    // fetched but rejected body still leaves it false.
                    reachable = true;
                    // The raw verified text is stored, so the cache is checked again with the same
                    // signature on the next load.
                    SaveCache(json);
                }
            }

            // Without any verified manifest no decision is made, so Required can never arise from
            // nothing.
            if (manifest == null)
                return UpdateCheck.None;

            var decision = UpdateRules.Decide(manifest, current, channel);
            return new UpdateCheck(decision.Status, decision.Release, decision.MinSupported, reachable);
        }
        catch (Exception)
        {
            // Checking for an update must never take the app down.
            return UpdateCheck.None;
        }
    }

    /// <summary>The raw body, or null on any failure / oversize / bad status / disallowed redirect.</summary>
    private async Task<string?> FetchAsync(CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(_url, UriKind.Absolute, out var target) || !IsAllowedSource(target))
                return null;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers headers and body together, and caller cancellation still applies
            // through the linked token.
            cts.CancelAfter(_timeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, target);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Reading headers first lets oversize bodies be refused before they are downloaded.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                            .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            // A redirect must not lead away from the allowed source.
            var finalUri = response.RequestMessage?.RequestUri;
            // RequestMessage carries the final URI after redirects the handler followed
            // automatically.
            if (finalUri is not null && !IsAllowedSource(finalUri))
                return null;

            // The declared length is only a hint; the read loop below enforces the cap even when
            // it is absent or wrong.
            if (response.Content.Headers.ContentLength is long declared && declared > MaxManifestBytes)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // One byte past the cap makes an oversize body detectable: reaching MaxManifestBytes +
            // 1 bytes means it is too large.
            var buffer = new byte[MaxManifestBytes + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), cts.Token).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }

            // Past the cap: refused.
            return total > MaxManifestBytes ? null : Encoding.UTF8.GetString(buffer, 0, total);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Which URIs a manifest fetch may reach. By default only https to the allowed host and its
    /// subdomains, without credentials. When the endpoint is overridden, any https host and
    /// loopback http are allowed.
    /// </summary>
    private bool IsAllowedSource(Uri uri)
    {
        // In override mode credentials in the URI are not checked and plain http is allowed only
        // to loopback.
        if (_allowAnyHost)
            return uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

        return uri.Scheme == Uri.UriSchemeHttps
               && string.IsNullOrEmpty(uri.UserInfo)
               && UpdateRules.IsAllowedHost(uri.IdnHost);
    }

    private string? LoadCache()
    {
        try { return File.Exists(_cachePath) ? File.ReadAllText(_cachePath, Encoding.UTF8) : null; }
        catch (Exception) { return null; }
    }

    private void SaveCache(string text)
    {
        // Best effort: not being able to write the cache does not invalidate the check that already verified.
        try { AtomicFile.WriteAllText(_cachePath, text); }
        catch (Exception) { }
    }
}
