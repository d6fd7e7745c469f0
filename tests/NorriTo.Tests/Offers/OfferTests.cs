using System.Net;
using NorriTo.Licensing;
using NorriTo.Offers;

namespace NorriTo.Tests.Offers;

public class OfferTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The defaults give a valid free offer that is active at Now. en-US has an empty title and
    /// de-DE is not a supported language.
    /// </summary>
    private static string Document(string schema = "1", string audience = "free", string cta = """{"action":"url","url":"https://norrito.com/promo"}""",
        string window = """ "startsAt":"2026-12-01T00:00:00Z","endsAt":"2026-12-31T00:00:00Z" """, string enabled = "true") => $$"""
        {"schema":{{schema}},"id":"xmas-26","enabled":{{enabled}},"audience":"{{audience}}",{{window}},"cta":{{cta}},
         "messages":{"pt-BR":{"title":"Oferta","body":"Passe <b>completo</b>","cta":"Ver"},
                     "it-IT":{"title":"Offerta","body":"Pass completo","cta":"Vedi","dismiss":"No"},
                     "en-US":{"title":"","body":"x","cta":"y"},"de-DE":{"title":"Angebot","body":"x","cta":"y"} } }
        """;

    [Fact]
    public async Task AFreshOfferIsCachedAndShownAndTheCacheStandsInWhenTheFetchFails()
    {
        using var dir = new TempDir();
        var answer = TestHandler.Json(Document());
        // The handler reads answer through the closure, so reassigning it changes the following
        // responses.
        var http = new HttpClient(new TestHandler(_ => answer));
        // A fixed clock keeps the window check repeatable.
        var service = new OfferService(http, dir.File("offer.json"), new TestClock(Now));

        var shown = await service.GetAsync("it-IT");

        // The dismiss text is carried through when the language provides one.
        Assert.Equal(new OfferToShow("xmas-26", OfferAction.Url, "https://norrito.com/promo", new OfferMessage("Offerta", "Pass completo", "Vedi", "No")), shown);
        Assert.True(File.Exists(dir.File("offer.json")));

        answer = new HttpResponseMessage(HttpStatusCode.BadGateway);
        // When the fetch fails, the cached file serves the same offer.
        Assert.Equal(shown, await service.GetAsync("it-IT"));
    }

    [Fact]
    public void ParseRejectsTheWholeDocumentOnlyForDocumentFaults()
    {
        // The schema must be the JSON number 1, not a string.
        Assert.Null(OfferRules.Parse(Document(schema: "2")));
        Assert.Null(OfferRules.Parse(Document(schema: "\"1\"")));
        Assert.Null(OfferRules.Parse(Document(audience: "all")));
        Assert.Null(OfferRules.Parse(Document(cta: """{"action":"open"}""")));
        // The URL must use https on the offer's host exactly; a longer host that starts with it is
        // refused.
        Assert.Null(OfferRules.Parse(Document(cta: """{"action":"url","url":"https://norrito.com.evil.test/x"}""")));
        Assert.Null(OfferRules.Parse(Document(cta: """{"action":"url","url":"http://norrito.com/x"}""")));
        // A window whose start is after its end rejects the whole document.
        Assert.Null(OfferRules.Parse(Document(window: """ "startsAt":"2026-12-31T00:00:00Z","endsAt":"2026-12-01T00:00:00Z" """)));
        Assert.Null(OfferRules.Parse(Document(window: """ "startsAt":"soon" """)));

        // The license action drops any url it was given.
        var parsed = OfferRules.Parse(Document(cta: """{"action":"license","url":"https://evil.test"}"""))!;
        Assert.Equal((OfferAction.License, (string?)null), (parsed.Action, (string?)parsed.Url));
        // Blank or unknown languages drop out; markup is removed.
        Assert.Equal(["it-IT", "pt-BR"], parsed.Messages.Keys.Order());
        // Markup is removed but the text inside it is kept.
        Assert.Equal("Passe completo", parsed.Messages["pt-BR"].Body);
    }

    [Fact]
    public void TheWindowAndTheLanguage()
    {
        var offer = OfferRules.Parse(Document())!;

        // The window includes its start and excludes its end.
        Assert.True(OfferRules.IsActive(offer, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero)));
        Assert.False(OfferRules.IsActive(offer, new DateTimeOffset(2026, 11, 30, 23, 59, 59, TimeSpan.Zero)));
        Assert.False(OfferRules.IsActive(offer, new DateTimeOffset(2026, 12, 31, 0, 0, 0, TimeSpan.Zero)));
        // Only the JSON value true enables an offer; the string "true" parses but stays inactive.
        Assert.False(OfferRules.IsActive(OfferRules.Parse(Document(enabled: "\"true\""))!, Now));
        // An unsupported language falls back to pt-BR.
        Assert.Equal("Oferta", OfferRules.Resolve(offer, "fr-FR", Now)!.Message!.Title);
        // Language matching ignores case.
        Assert.Equal("Offerta", OfferRules.Resolve(offer, "it-it", Now)!.Message!.Title);
        // Outside the window Resolve returns null.
        Assert.Null(OfferRules.Resolve(offer, "pt-BR", Now.AddMonths(1)));
    }

    [Fact]
    public void OnlyTheFreeAudienceSeesAnOffer()
    {
        LicenseSnapshot With(LicenseStatus status, bool mismatch = false) =>
            new(LicensePlan.Free, null, status, null, PortalAccountMismatch: mismatch);

        Assert.True(OfferRules.ShouldShow(With(LicenseStatus.Unlicensed), alreadyShown: false, appBusy: false));
        // An offer already shown is not shown again.
        Assert.False(OfferRules.ShouldShow(With(LicenseStatus.Trial), alreadyShown: true, appBusy: false));
        // A busy app suppresses the offer.
        Assert.False(OfferRules.ShouldShow(With(LicenseStatus.ServerUnavailable), alreadyShown: false, appBusy: true));
        // An account mismatch puts a Complete license back in the free audience, but not an
        // Expired one.
        Assert.True(OfferRules.IsFreeAudience(With(LicenseStatus.Complete, mismatch: true)));
        Assert.False(OfferRules.IsFreeAudience(With(LicenseStatus.Expired, mismatch: true)));
        Assert.False(OfferRules.IsFreeAudience(With(LicenseStatus.Complete)));
    }
}
