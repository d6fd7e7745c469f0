using System.Net;
using System.Text;
using NorriTo.Updates;

namespace NorriTo.Tests.Updates;

public class UpdateServiceTests
{
    private static readonly TestSigningKey Key = new();
    private static readonly AppVersion Current = new(1, 1, 0);

    private static string Manifest(long sequence = 5, string version = "1.2.0", string minSupported = "1.0.0",
        TestSigningKey? signer = null)
    {
        var payload = $$"""
            {"schema":1,"sequence":{{sequence}},"issuedAt":"2026-12-01T00:00:00Z","minSupported":"{{minSupported}}",
             "channels":{"stable":{"version":"{{version}}","releasedAt":"2026-12-01","notesUrl":"https://norrito.example/versoes/{{version}}/",
               "installer":{"fileName":"NorriTo-Setup-{{version}}.exe","url":"https://dl.norrito.example/NorriTo-Setup-{{version}}.exe",
                            "size":1000,"sha256":"{{new string('A', 64)}}"} } } }
            """;
        var bytes = Encoding.UTF8.GetBytes(payload);
        return $$"""{"schema":1,"kid":"t1","payload":"{{TestSigningKey.Base64Url(bytes)}}","signature":"{{TestSigningKey.Base64Url((signer ?? Key).Sign(bytes))}}"}""";
    }

    private sealed class Setup : IDisposable
    {
        private readonly TempDir dir = new();

        public Setup(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            Handler = new TestHandler(answer);
            Service = new UpdateService(new HttpClient(Handler), CachePath, Key.Keys, UpdateEndpoints.ProductionUrl);
        }

        public TestHandler Handler { get; }
        public UpdateService Service { get; }
        public string CachePath => dir.File("update.cache.json");

        public void Dispose() => dir.Dispose();
    }

    [Fact]
    public async Task ANewerSignedReleaseIsAvailableAndCached()
    {
        using var setup = new Setup(_ => TestHandler.Json(Manifest()));

        var check = await setup.Service.CheckAsync(Current, "stable");

        Assert.Equal((UpdateStatus.Available, true), (check.Status, check.Reachable));
        Assert.Equal("1.2.0", check.Release!.Version.ToString());
        Assert.Equal("NorriTo-Setup-1.2.0.exe", check.Release.Installer.FileName);
        Assert.Equal(UpdateCheckOutcome.Available, UpdateOutcomes.From(check));
        Assert.Equal(Manifest(), File.ReadAllText(setup.CachePath));
        Assert.Equal("https://norrito.example/versoes/1.2.0/", ReleaseLinks.NotesUrl(check.Release.Version.ToString(), "it-IT"));
    }

    [Theory]
    [InlineData("1.2.0", "1.1.1", UpdateStatus.Required)]
    [InlineData("1.2.0", "1.3.0", UpdateStatus.Available)]
    [InlineData("1.1.0", "1.0.0", UpdateStatus.UpToDate)]
    [InlineData("1.0.9.9", "1.0.0", UpdateStatus.UpToDate)]
    public async Task TheStatusComesFromTheReleaseAndTheMinimum(string version, string minSupported, UpdateStatus expected)
    {
        using var setup = new Setup(_ => TestHandler.Json(Manifest(version: version, minSupported: minSupported)));

        Assert.Equal(expected, (await setup.Service.CheckAsync(Current, "test")).Status);
    }

    [Fact]
    public async Task TheCacheAnswersWhenTheFetchFailsAndIsNeverReplacedByWorse()
    {
        var answer = TestHandler.Json(Manifest(sequence: 5));
        using var setup = new Setup(_ => answer);
        await setup.Service.CheckAsync(Current, null);

        // An older sequence is ignored.
        answer = TestHandler.Json(Manifest(sequence: 4, version: "9.0.0"));
        var rolledBack = await setup.Service.CheckAsync(Current, null);
        Assert.Equal(("1.2.0", false), (rolledBack.Release!.Version.ToString(), rolledBack.Reachable));

        // A body signed by another key never overwrites the cache.
        answer = TestHandler.Json(Manifest(sequence: 6, version: "9.0.0", signer: new TestSigningKey()));
        Assert.False((await setup.Service.CheckAsync(Current, null)).Reachable);
        Assert.Equal(Manifest(sequence: 5), File.ReadAllText(setup.CachePath));

        // A failed fetch still answers from the cache, but not as reachable.
        answer = new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var offline = await setup.Service.CheckAsync(Current, null);
        Assert.Equal((UpdateStatus.Available, false), (offline.Status, offline.Reachable));
    }

    [Fact]
    public async Task AnOversizeBodyAndAnOffHostRedirectAreRefused()
    {
        using var oversize = new Setup(_ => TestHandler.Json(Manifest() + new string(' ', UpdateService.MaxManifestBytes)));
        Assert.Same(UpdateCheck.None, await oversize.Service.CheckAsync(Current, null));

        // The handler followed a redirect to another host.
        using var redirected = new Setup(request =>
        {
            var response = TestHandler.Json(Manifest());
            response.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://norrito.example.evil.test/update.json");
            return response;
        });
        Assert.Same(UpdateCheck.None, await redirected.Service.CheckAsync(Current, null));
        Assert.Equal(UpdateCheckOutcome.Failed, UpdateOutcomes.From(UpdateCheck.None));
    }

    [Fact]
    public void OutcomesVersionsAndReleaseLinks()
    {
        Assert.Equal(UpdateCheckOutcome.UpToDate, UpdateOutcomes.From(new UpdateCheck(UpdateStatus.UpToDate, null, Current, true)));
        Assert.Equal(UpdateCheckOutcome.Failed, UpdateOutcomes.From(null));

        Assert.True(AppVersion.TryParse("1.2.3.4", out var fourParts));
        Assert.Equal("1.2.3.4", fourParts.ToString());
        Assert.True(new AppVersion(1, 10, 0) > new AppVersion(1, 9, 9, 9));
        Assert.True(new AppVersion(1, 2, 3) >= new AppVersion(1, 2, 3, 0));
        Assert.False(AppVersion.TryParse("1.2", out _));
        Assert.False(AppVersion.TryParse("1.2.-3", out _));
        Assert.False(AppVersion.TryParse(null, out _));

        Assert.Equal("https://norrito.example/versoes/", ReleaseLinks.NotesUrl("latest", null));
        Assert.Equal("https://norrito.example/versoes/", ReleaseLinks.ListUrl("xx"));
    }
}
