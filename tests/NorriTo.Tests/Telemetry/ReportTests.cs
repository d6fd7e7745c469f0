using System.Net;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Telemetry;

public class ReportTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
    private static readonly ReportSanitizer Sanitizer = new(["Ana Rossi"]);

    private static ReportDraft Draft(string category = "error", params string[] sections) =>
        new(category, "Falhou às 10h, ana@example.com", "Agendar", "hoje", new HashSet<string>(sections),
            new RefundRequestInfo(" ana@example.com ", Now.AddDays(-1), new UsageSummary(2, 1, 1, Now.AddDays(-9), Now, [])));

    private static ReportInputs Inputs(byte[]? screenshot = null) => new("1.2.0", "Windows 11", "pt-BR", "complete",
        [new ReportTextFile(ReportSections.Logs, "session.log", "GET https://prenotami.esteri.it/x?token=abc by Ana Rossi")],
        screenshot ?? []);

    private static ReportEnvelope Envelope(string clientId, string category = "error") =>
        ReportEnvelopeFactory.Create(Draft(category), Inputs(), ReportPackageBuilder.Build(Draft(category), Inputs(), Sanitizer, Now),
            Sanitizer, clientId, "DEVICE-1");

    [Fact]
    public async Task ARefundReportIsPackedKeptInTheOutboxAndSent()
    {
        await using var server = await StandIn.StartAsync();
        using var dir = new TempDir();
        var draft = Draft("refund", ReportSections.Logs, ReportSections.Portal);
        var package = ReportPackageBuilder.Build(draft, Inputs(), Sanitizer, Now);
        var envelope = ReportEnvelopeFactory.Create(draft, Inputs(), package, Sanitizer, new string('a', 32), "DEVICE-1");
        var outbox = new ReportOutbox(dir.Path);
        outbox.Save(envelope);

        var pending = Assert.Single(outbox.List());
        var result = await new ReportUploader(new HttpClient(), server.BaseUrl).SendAsync(pending);
        outbox.Remove(pending.ClientId);

        Assert.Equal(ReportSendOutcome.Ok, result.Outcome);
        Assert.Matches("^GMT-[A-HJKMNP-Z2-9]{4}-[A-HJKMNP-Z2-9]{4}$", result.Protocol);
        Assert.Empty(outbox.List());
        Assert.Equal([ReportSections.Report, ReportSections.Logs], envelope.Sections);
        Assert.Equal("device-1", envelope.Device);
        Assert.Contains("\"refund\":{\"email\":\"ana@example.com\"", ReportUploader.ToJson(envelope));
        Assert.Contains("\"refund\":{\"email\":null", ReportUploader.ToJson(envelope with { Refund = envelope.Refund! with { Email = null } }));
        Assert.Contains("Falhou às 10h, [email]", envelope.What);
        Assert.Contains(server.Log, line => line.StartsWith("/reports: ") && line.EndsWith(", 1 item(s)"));
    }

    [Fact]
    public void TheSanitizerMasksEachKindAndTheLeakGateFindsWhatIsLeft()
    {
        const string raw = "password=hunter2 Authorization: Bearer abcdefghijkl\nmail ana@example.com from C:\\Users\\ana\\app.log " +
            "cpf 123.456.789-09 tel +39 333 1234 567 ip 10.0.0.1 https://a.example/p?x=1 Ana Rossi RSSMRA85T10A562S";

        var result = Sanitizer.Sanitize(raw);

        // Bearer is masked, then the Authorization key's value ("Bearer") as a secret.
        Assert.Equal("password=[removido] Authorization: [removido] [removido]\nmail [email] from C:\\Users\\[user]\\app.log " +
            "cpf [doc] tel [num] ip [ip] https://a.example/p [user] [doc]", result.Text);
        Assert.Equal(11, result.Masked);
        Assert.Empty(ReportSanitizer.FindLeaks(result.Text));
        Assert.Equal(["email", "documento", "numero-longo", "pasta-usuario", "segredo", "url-com-consulta"],
            ReportSanitizer.FindLeaks(raw).Distinct());
    }

    [Fact]
    public void AnOversizePackageDropsTheScreenshotFirstAndListsOnlyWhatIsPacked()
    {
        var noise = new byte[40_000];
        new Random(1).NextBytes(noise);
        var draft = Draft("error", ReportSections.Screenshot, ReportSections.Logs, ReportSections.Portal);

        var full = ReportPackageBuilder.Build(draft, Inputs(noise), Sanitizer, Now);
        var trimmed = ReportPackageBuilder.Build(draft, Inputs(noise), Sanitizer, Now, maxZipBytes: 20_000);

        Assert.Equal([ReportSections.Report, ReportSections.Logs, ReportSections.Screenshot], full.Sections);
        Assert.True(trimmed.Trimmed);
        Assert.Equal([ReportSections.Report, ReportSections.Logs], trimmed.Sections);
        Assert.Equal(full.TotalMasked, trimmed.TotalMasked);
        Assert.DoesNotContain(trimmed.Items, item => item.Name == "captura.png");

        // A log still too big at MinLogLines lines gives way to dropping portal data, then the log.
        var random = new Random(2);
        var longLog = string.Join('\n', Enumerable.Range(0, 400).Select(_ => new string([.. Enumerable.Range(0, 40).Select(_ => (char)('a' + random.Next(26)))])));
        var bigInputs = new ReportInputs("1.2.0", "Windows 11", "pt-BR", "complete",
            [new ReportTextFile(ReportSections.Logs, "session.log", longLog), new ReportTextFile(ReportSections.Portal, "portal.json", "{}")], []);
        Assert.Equal([ReportSections.Report], ReportPackageBuilder.Build(draft, bigInputs, Sanitizer, Now, maxZipBytes: 3_000).Sections);
    }

    [Fact]
    public void RefundDataGoesOnlyWithTheRefundCategory()
    {
        Assert.Null(Envelope(new string('b', 32)).Refund);
        Assert.DoesNotContain("\"refund\"", ReportUploader.ToJson(Envelope(new string('b', 32))));
        Assert.NotNull(Envelope(new string('b', 32), "refund").Refund);
        Assert.StartsWith("Categoria: refund\n\nMotivo do pedido:", ReportPackageBuilder.BuildStatement(Draft("refund")));
    }

    [Fact]
    public void TheOutboxKeepsTheNewestThreeForSevenDays()
    {
        using var dir = new TempDir();
        var outbox = new ReportOutbox(dir.Path);
        var ids = new[] { 'a', 'b', 'c', 'd' }.Select(c => new string(c, 32)).ToList();
        for (var i = 0; i < ids.Count; i++)
        {
            outbox.Save(Envelope(ids[i]));
            File.SetLastWriteTimeUtc(dir.File(ids[i] + ".json"), Now.UtcDateTime.AddDays(i - 10));
        }

        Assert.Equal([ids[3], ids[2], ids[1]], outbox.List(Now.UtcDateTime.AddDays(-10)).Select(e => e.ClientId));
        Assert.Equal([ids[3]], outbox.List(Now.UtcDateTime).Select(e => e.ClientId));
        Assert.Throws<ArgumentException>(() => outbox.Save(Envelope("../escape")));
    }

    [Fact]
    public async Task SendingRetriesOverloadRejectsClientErrorsAndStopsWhenCancelled()
    {
        var envelope = Envelope(new string('e', 32));
        var waits = new List<TimeSpan>();
        var status = HttpStatusCode.ServiceUnavailable;
        var handler = new TestHandler(_ => new HttpResponseMessage(status));
        var uploader = new ReportUploader(new HttpClient(handler), "http://127.0.0.1:1", (wait, _) =>
        {
            waits.Add(wait);
            return Task.CompletedTask;
        });

        Assert.Equal(new ReportSendResult(ReportSendOutcome.Failed, "", 3), await uploader.SendAsync(envelope));
        Assert.Equal([TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)], waits);

        status = HttpStatusCode.Conflict;
        Assert.Equal(ReportSendOutcome.Rejected, (await uploader.SendAsync(envelope)).Outcome);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.Equal(new ReportSendResult(ReportSendOutcome.Cancelled, "", 0), await uploader.SendAsync(envelope, cancelled.Token));
        Assert.Equal(4, handler.Requests.Count);
    }
}
