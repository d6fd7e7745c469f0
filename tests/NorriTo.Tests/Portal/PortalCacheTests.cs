using System.Text;
using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class PortalCacheTests
{
    private static readonly DateTime T0 = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("console.log('ok');");
    private static readonly Uri Jquery1 = new("https://prenotami.esteri.it/bundles/jquery?v=one");
    private static readonly Uri Purify = new("https://prenotami.esteri.it/Content/js/purify.min.js");
    private const string Js = "application/javascript";

    [Fact]
    public void SiteFilesAreStoredAndServedBack()
    {
        using var dir = new TempDir();
        var cache = new PortalAssetCache(dir.Path);

        Assert.True(cache.Store(Jquery1, 200, Js, Script, T0));

        // A bundle is still served 29 days after it was stored.
        Assert.Equal(Script, cache.TryGet(Jquery1, T0.AddDays(29))!.Body);
        Assert.Equal(Js, cache.TryGet(Jquery1, T0)!.ContentType);
        // The key lowercases the path but keeps the query text as given.
        Assert.Equal("asset:/bundles/jquery?v=one", PortalAssetCache.KeyFor(new Uri("https://prenotami.esteri.it/Bundles/JQuery?v=one")));
    }

    [Fact]
    public void OnlyKnownPortalFilesOverHttpsAreKept()
    {
        Assert.True(PortalAssetCache.IsCacheable(Purify));
        // The jquery bundle without a version query is not cacheable.
        Assert.False(PortalAssetCache.IsCacheable(new Uri("https://prenotami.esteri.it/bundles/jquery")));
        Assert.False(PortalAssetCache.IsCacheable(new Uri("http://prenotami.esteri.it/Content/js/purify.min.js")));
        Assert.False(PortalAssetCache.IsCacheable(new Uri("https://prenotami.esteri.it/Content/js/other.js")));
        Assert.False(PortalAssetCache.IsCacheable(new Uri("https://cdn.example/Content/js/purify.min.js")));

        using var dir = new TempDir();
        var cache = new PortalAssetCache(dir.Path);
        // Only a 200 with a script content type is kept; 304 and HTML are refused.
        Assert.False(cache.Store(Purify, 304, Js, Script, T0));
        Assert.False(cache.Store(Purify, 200, "text/html", Script, T0));
        // A NUL byte makes the body count as non-text.
        Assert.False(cache.Store(Purify, 200, Js, [0x63, 0x00, 0x64], T0));
        // 0xC3 followed by 0x28 is not valid UTF-8, so the body is refused.
        Assert.False(cache.Store(Purify, 200, Js, [0xC3, 0x28], T0));
        Assert.False(cache.Store(Purify, 200, Js, new byte[PortalAssetCache.MaxBytes + 1], T0));
    }

    [Fact]
    public void AgesTruncationAndNewVersions()
    {
        using var dir = new TempDir();
        var cache = new PortalAssetCache(dir.Path);
        cache.Store(Purify, 200, Js, Script, T0);
        cache.Store(Jquery1, 200, Js, Script, T0);

        Assert.NotNull(cache.TryGet(Purify, T0.AddHours(12)));
        // This file is held for 12 hours: it is still served at 12 h and missed at 13 h.
        Assert.Null(cache.TryGet(Purify, T0.AddHours(13)));
        Assert.Null(cache.TryGet(Jquery1, T0.AddDays(31)));

        var jquery2 = new Uri("https://prenotami.esteri.it/bundles/jquery?v=two");
        // A charset parameter on the content type is accepted.
        Assert.True(cache.Store(jquery2, 200, "text/javascript; charset=utf-8", Script, T0));
        Assert.Null(cache.TryGet(Jquery1, T0));
        // Storing the second version removed the first from disk too, leaving one metadata file
        // each for this file and the other one.
        Assert.Equal(2, Directory.GetFiles(dir.Path, "*.json").Length);

        // A body shorter than the one stored makes the entry a miss instead of being served.
        foreach (var body in Directory.GetFiles(dir.Path, "*.bin")) File.WriteAllBytes(body, Script[..5]);
        Assert.Null(cache.TryGet(jquery2, T0));
    }

    [Fact]
    public void PendingCalendarItemsLeaveOutFreshCopies()
    {
        using var dir = new TempDir();
        var cache = new PortalAssetCache(dir.Path);
        var pending = cache.PendingCalendarItems(T0);
        // Five calendar files are pending on an empty cache, and a script comes first.
        Assert.Equal(5, pending.Count);
        Assert.Equal("script", pending[0].ResourceType);

        foreach (var item in pending)
            Assert.True(cache.Store(item.Address!, 200, item.ResourceType == "style" ? "text/css" : Js, Script, T0), item.Key);

        Assert.Empty(cache.PendingCalendarItems(T0.AddHours(6)));
        // Past the preload freshness the calendar files are wanted again; the date picker is held for 30 days.
        Assert.Equal(4, cache.PendingCalendarItems(T0.AddHours(7)).Count);
    }

    [Fact]
    public void ListsAreKeptPerLanguageForADay()
    {
        using var dir = new TempDir();
        var cache = new PortalListCache(dir.Path);
        var types = new Uri("https://prenotami.esteri.it/Services/GetBookingTypes");
        const string List = """[{"Value":"1","Text":"Singola"}]""";

        // The language is trimmed and matched without regard to case, so " PT-br " and "pt-BR"
        // name the same list.
        Assert.True(cache.Store(types, " PT-br ", 200, "application/json", List, T0));

        // Lists last exactly 24 hours: at 24 h the list is served, at 25 h it is gone.
        Assert.Equal(List, cache.TryGet(types, "pt-BR", T0.AddHours(24)));
        Assert.Null(cache.TryGet(types, "it", T0));
        Assert.Null(cache.TryGet(types, "pt-BR", T0.AddHours(25)));
        // The list stored at T0 stays out of the preload for 6 hours and is wanted again at 7
        // hours, well before its 24-hour life ends.
        Assert.Equal(4, cache.PendingItems("pt-br", T0.AddHours(6)).Count);
        Assert.Equal(5, cache.PendingItems("pt-br", T0.AddHours(7)).Count);
    }

    [Fact]
    public void ListKeysAndWhatIsRefused()
    {
        // A trailing slash is accepted, but any query on this endpoint makes the address
        // uncacheable.
        Assert.Equal("bookingtypes", PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetBookingTypes/")));
        Assert.Null(PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetBookingTypes?x=1")));
        Assert.Equal("relationship", PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetRelationshipType")));
        // The value lists are keyed by their id, and id must be the only query parameter.
        Assert.Equal("ddl-17", PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetDdlValuesByID/?id=17")));
        Assert.Null(PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetDdlValuesByID?id=17&name=ana")));
        // An id that decodes to a path is refused, so no key can point outside the cache folder.
        Assert.Null(PortalListCache.KeyFor(new Uri("https://prenotami.esteri.it/Services/GetDdlValuesByID?id=..%2Fx")));
        Assert.Null(PortalListCache.KeyFor(new Uri("http://prenotami.esteri.it/Services/GetBookingTypes")));
        // Only language tags are accepted, not language names.
        Assert.Null(PortalListCache.NormalizeLanguage("portuguese"));

        using var dir = new TempDir();
        var cache = new PortalListCache(dir.Path);
        var ddl = new Uri("https://prenotami.esteri.it/Services/GetDdlValuesByID?id=99");
        // Only a 200 JSON answer whose items each carry Value and Text is stored, and a language
        // is required.
        Assert.False(cache.Store(ddl, "it", 200, "application/json", "<html>error</html>", T0));
        Assert.False(cache.Store(ddl, "it", 200, "application/json", """[{"Value":"1"}]""", T0));
        Assert.False(cache.Store(ddl, "it", 500, "application/json", """[{"Value":"1","Text":"a"}]""", T0));
        Assert.False(cache.Store(ddl, "it", 200, "text/html", """[{"Value":"1","Text":"a"}]""", T0));
        Assert.False(cache.Store(ddl, null, 200, "application/json", """[{"Value":"1","Text":"a"}]""", T0));
        Assert.True(cache.Store(ddl, "it", 200, "application/json", """[{"Value":"1","Text":"a"}]""", T0));
        // A list already on disk joins the preload.
        Assert.Contains(new Uri("https://prenotami.esteri.it/Services/GetDdlValuesByID/?id=99"), cache.PreloadAddresses());
    }
}
