using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Portal;

/// <summary>
/// Files served <i>with</i> the page: every script and stylesheet is named in links that are known
/// before any of them starts to download, so the active pass can take them all at once rather than
/// discovering each one after the document has arrived. These are static site files — identical for
/// every account — so the copy kept here is shared and does not belong to any one person's browser
/// profile.
///
/// A file whose address carries a version parameter is kept for thirty days (the address itself
/// changes when the file does, so a copy is never stale); a file that carries none is fetched again
/// after twelve hours.
/// </summary>
public sealed class PortalAssetCache
{
    public const int MaxBytes = 3_000_000;

    private readonly string root;

    /// <param name="root">The purpose-named application data folder.</param>
    public PortalAssetCache(string root)
    {
        this.root = root;
    }

    /// <summary>
    /// Whether the address is one of the portal's known files: a versioned bundle that names its
    /// version, or one of the listed unversioned files.
    /// </summary>
    public static bool IsCacheable(Uri uri)
    {
        // Only HTTPS addresses on the portal host are cached, so a same-named path on any other
        // origin is never served from here.
        if (!PortalUrls.IsPortalHost(uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // A versioned bundle is kept only when it names a non-empty v parameter; "/bundles/jquery"
        // with no version is not cacheable at all.
        if (Versioned.Contains(uri.AbsolutePath))
            return !string.IsNullOrEmpty(LocalResponses.QueryValue(uri, "v"));

        return Unversioned.Contains(uri.AbsolutePath);
    }

    /// <summary>The freshest copy held for this exact address, if there is one.</summary>
    public CachedAsset? TryGet(Uri uri, DateTime nowUtc)
    {
        if (!IsCacheable(uri))
            return null;

        try
        {
            var (bodyPath, metaPath) = Paths(uri);
            if (!File.Exists(bodyPath) || !File.Exists(metaPath))
                return null;

            var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath));
            if (meta is null)
                return null;

            var keepFor = Versioned.Contains(uri.AbsolutePath) ? VersionedMaxAge : UnversionedMaxAge;
            var age = nowUtc - meta.StoredUtc;
            // A copy stamped more than five minutes ahead of now is treated as absent, so a clock
            // that moved backwards cannot keep a copy alive past its span; smaller skew is
            // tolerated.
            if (age > keepFor || age < TimeSpan.FromMinutes(-5))
                return null;

            var body = File.ReadAllBytes(bodyPath);
            // A file cut short by a crash has to behave as if it were not there.
            return body.Length == meta.Length && body.Length > 0 ? new CachedAsset(body, meta.ContentType) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The stable identity for a request regardless of which options were sent alongside it.</summary>
    public static string KeyFor(Uri uri) => "asset:" + uri.AbsolutePath.ToLowerInvariant() + uri.Query;

    /// <summary>
    /// The date picker bundle, and the version of it that is fetched when no copy of any version is
    /// held yet.
    /// </summary>
    const string DatePickerPath = "/bundles/datetimepicker";
    const string DatePickerSeed = "/bundles/datetimepicker?v=RLDnjtXVYi-0zcqORqSX0L9-a2wTOCEvIwUKxTLpxuw1";

    /// <summary>
    /// The scripts and stylesheets that make the time options work, in the order the page names them.
    /// Relative addresses, put together with the portal's origin. The date picker is not part of this
    /// list: it is fetched on its own, at its seed version.
    /// </summary>
    static readonly string[] CalendarFiles =
    [
        "/Content/js/Calendar/CalendarTemplates.js",
        "/Content/js/Calendar/ManageCalendar.js",
        "/Content/js/Calendar/Timeline.js",
        "/Content/css/loader.css"
    ];

    public IReadOnlyList<PreloadItem> PendingCalendarItems(DateTime nowUtc)
    {
        const string Origin = "https://prenotami.esteri.it";

        var items = new List<PreloadItem>();

        // The date picker is looked up by path across every stored version, not by the seed
        // address, because a newer version may already have replaced the seed; the seed is fetched
        // only when no version at all is held within thirty days.
        if (!HasValidCopy(DatePickerPath, nowUtc))
        {
            var page = new Uri(Origin + DatePickerSeed);
            items.Add(new PreloadItem(page, KeyFor(page), PreloadGroup.Calendar, "script"));
        }

        foreach (var relative in CalendarFiles)
        {
            var address = new Uri(Origin + relative);
            // A copy that TryGet would still serve is fetched again once it is older than the
            // preload window, so the background pass refreshes it before the twelve-hour limit
            // makes it disappear.
            if (TryGet(address, nowUtc) is not null)
            {
                var meta = ReadMeta(Paths(address).MetaPath);
                if (meta is not null && nowUtc - meta.StoredUtc <= PreloadRules.FreshFor)
                    continue;
            }
            // The preload kind follows the extension: ".css" gives "style", everything else in the
            // list is a script.
            var kind = relative.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? "style" : "script";
            items.Add(new PreloadItem(address, KeyFor(address), PreloadGroup.Calendar, kind));
        }

        return items;
    }

    bool HasValidCopy(string path, DateTime nowUtc)
    {
        if (!Directory.Exists(root))
            return false;
        // Every stored meta file is read on each call, and only the meta is checked, not whether
        // the matching body is present or complete.
        return Directory.GetFiles(root, "*.json")
            .Select(ReadMeta)
            .Any(meta => meta is not null
                && meta.Path.Equals(path, StringComparison.OrdinalIgnoreCase)
                && nowUtc - meta.StoredUtc <= VersionedMaxAge);
    }

    static Meta? ReadMeta(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Meta>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <returns><c>true</c> when the copy is now the current one.</returns>
    public bool Store(Uri uri, int status, string? contentType, byte[] body, DateTime nowUtc)
    {
        // Only a 200 reply between 1 and 3,000,000 bytes is kept; refusing empty bodies keeps
        // Store in step with TryGet, which treats a zero-length body as missing.
        if (!IsCacheable(uri) || status != 200 || body.Length > MaxBytes || body.Length == 0)
            return false;

        var type = contentType?.Trim() ?? string.Empty;
        // Stylesheets name their own type; scripts named theirs when they were served. Anything else named somewhere
        // unexpected is kept out — the asset routes exist so every known file downloads, not so the
        // browser can be given arbitrary responses by the page.
        var looksAsExpected =
            type.Contains(uri.AbsolutePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? "css" : "javascript", StringComparison.OrdinalIgnoreCase)
            // The date picker bundle is also taken when it is served as a stylesheet.
            || (uri.AbsolutePath.Equals(DatePickerPath, StringComparison.OrdinalIgnoreCase)
                && type.Contains("text/css", StringComparison.OrdinalIgnoreCase));
        // A type containing a line break is refused, so the type stored with the body never holds
        // a break inside it.
        if (!looksAsExpected || type.Contains('\r') || type.Contains('\n'))
            return false;

        // A copy a browser will run, so nothing that cannot be held as text is kept: a compressed or
        // cut-short reply would come back from here as something no browser could read.
        if (!IsText(body))
            return false;

        Directory.CreateDirectory(root);
        var (bodyPath, metaPath) = Paths(uri);

        // The body is written before its meta because the meta is what makes a copy visible to
        // TryGet and HasValidCopy; a meta whose recorded length disagrees with the body is
        // ignored.
        AtomicFile.WriteAllBytes(bodyPath, body);
        AtomicFile.WriteAllText(metaPath, JsonSerializer.Serialize(
            new Meta(uri.AbsolutePath, uri.Query, type, nowUtc, body.Length)));

        // A new version replaces the one it supersedes. A request for the page asks for nothing but
        // what it links to, so the old copies are no longer the ones that will be asked for and hanging
        // on to every version back to some indefinite point in the past serves no purpose.
        if (Versioned.Contains(uri.AbsolutePath))
            RemoveOtherVersions(uri, metaPath);

        return true;
    }

    /// <summary>
    /// Whether the bytes can live on as the text they are read as: no NUL byte and valid UTF-8.
    /// </summary>
    static bool IsText(byte[] body)
    {
        // A NUL byte has no place in a script or a stylesheet.
        if (Array.IndexOf(body, (byte)0) >= 0)
            return false;

        try
        {
            // With throwOnInvalidBytes set, any malformed UTF-8 sequence throws; counting the
            // characters checks the whole body without building a string.
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetCharCount(body);
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    public static readonly TimeSpan VersionedMaxAge = TimeSpan.FromDays(30);
    public static readonly TimeSpan UnversionedMaxAge = TimeSpan.FromHours(12);

    /// <summary>
    /// Removes the copies this one has replaced, judged by the version each copy carries rather than
    /// by which version the page is asking for now: at the moment a new one is taken, nothing yet
    /// names it, so going by the request would remove exactly the copy the next lookup would have used.
    /// </summary>
    void RemoveOtherVersions(Uri uri, string keepMetaPath)
    {
        foreach (var other in Directory.GetFiles(root, "*.json"))
        {
            // The copy just written shares this meta path and must survive the sweep.
            if (other.Equals(keepMetaPath, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(other));
                if (meta is null || !meta.Path.Equals(uri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                File.Delete(other);
                // The meta is deleted first, so even if deleting the body then fails, the old copy
                // is no longer visible to any lookup.
                File.Delete(Path.ChangeExtension(other, ".bin"));
            }
            // A copy another pass is reading at this moment stays, untouched.
            // It is removed the next time a new version is stored.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    /// <summary>Hashed rather than named after the file: path and version are both part of the identity.</summary>
    (string BodyPath, string MetaPath) Paths(Uri uri)
    {
        // The path is lower-cased so case variants of one path share a file, while the query is
        // kept verbatim so versions are compared exactly; this matches the text KeyFor builds
        // after its prefix.
        var name = (uri.AbsolutePath.ToLowerInvariant() + uri.Query);
        // SHA-256 in lower-case hex always gives a 64-character name, whatever characters the path
        // or query carry.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
        return (Path.Combine(root, hash + ".bin"), Path.Combine(root, hash + ".json"));
    }

    sealed record Meta(string Path, string Query, string ContentType, DateTime StoredUtc, int Length);

    /// <summary>Bundles whose address names their own version.</summary>
    static readonly HashSet<string> Versioned = new(StringComparer.OrdinalIgnoreCase)
    {
        "/bundles/jquery", "/bundles/bootstrap", "/bundles/datetimepicker"
    };

    /// <summary>Unversioned but known — small enough and stable enough to be worth a body.</summary>
    static readonly HashSet<string> Unversioned = new(StringComparer.OrdinalIgnoreCase)
    {
        "/Content/js/purify.min.js",
        "/Content/js/jquery.dataTables.js",
        "/Content/js/dataTables.buttons.js",
        "/Content/js/buttons.print.js",
        "/Content/js/menu-add.js",
        "/Content/picturefill.min.js",
        "/Content/lazysizes.min.js",
        "/Content/svg4everybody.min.js",
        "/Scripts/jquery-ui.min.js",
        "/Scripts/jquery-confirm.js",
        "/Content/css/app.css",
        "/Content/css/bootstrap-select.css",
        "/Content/bootstrap-datetimepicker.min.css",
        "/Content/Site.css",
        "/Content/Stylesheets/Index.css",
        "/Content/Stylesheets/Timeline/Timeline.css",
        "/Content/FontAwesome/css/fontawesome.min.css",
        "/Content/FontAwesome/css/solid.min.css",
        "/Content/jquery-confirm.css",
        // The calendar's own scripts and stylesheet, fetched in the background so the time options are
        // present by the time the page asks for them. They change with the site, so they are checked
        // again after twelve hours rather than held for thirty days under a version that never arrives.
        "/Content/js/Calendar/CalendarTemplates.js",
        "/Content/js/Calendar/ManageCalendar.js",
        "/Content/js/Calendar/Timeline.js",
        "/Content/css/loader.css"
    };
}
