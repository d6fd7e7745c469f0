using System.Net;
using System.Text;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Telemetry;

public class VacancyTests
{
    private static readonly DateTime Now = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    private static VacancyEvent Event(DateTime t, string src = "monitor", string svc = "4996", string outcome = "form") =>
        new(1, t, src, svc, "  Consolato\nMadrid ", outcome, "fetch");

    [Fact]
    public async Task LoggedEventsReachTheCollectorAndTheCursorMoves()
    {
        await using var server = await StandIn.StartAsync();
        using var dir = new TempDir();
        var log = new VacancyEventLog(dir.Path, () => Now);
        log.Append(Event(Now));
        log.Append(Event(Now.AddMinutes(1), outcome: "noSlots"));
        var uploader = new VacancyEventUploader(dir.Path, new HttpClient(), server.BaseUrl);

        Assert.Equal(2, await uploader.UploadPendingAsync());
        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.Contains(server.Log, line => line.StartsWith("/events: ") && line.EndsWith(", 2 item(s)"));
    }

    [Fact]
    public void ClicksOfOneServiceAndOutcomeAreKeptOncePerMinute()
    {
        using var dir = new TempDir();
        var now = Now;
        var log = new VacancyEventLog(dir.Path, () => now);

        Assert.True(log.Append(Event(Now, src: "click")));
        now = now.AddSeconds(59);
        Assert.False(log.Append(Event(Now, src: "click")));
        Assert.True(log.Append(Event(Now, src: "click", outcome: "noSlots")));
        Assert.True(log.Append(Event(Now)));
        now = now.AddSeconds(1);
        Assert.True(log.Append(Event(Now, src: "click")));
    }

    [Fact]
    public void ABatchStopsAtAPartialLineSkipsInvalidLinesAndIsCapped()
    {
        using var dir = new TempDir();
        var path = dir.File("vagas-2026-12.jsonl");
        var good = VacancyEventFormat.ToJsonLine(Event(Now)) + "\n";
        var bad = VacancyEventFormat.ToJsonLine(Event(Now, svc: "49a6")) + "\n";
        File.WriteAllText(path, good + "not json\n" + bad + good + "{\"v\":1");

        var batch = VacancyUploadBatch.Read(path, 0);

        Assert.Equal((2, 4), (batch.Items.Count, batch.LinesConsumed));
        Assert.Equal(Encoding.UTF8.GetByteCount(good + "not json\n" + bad + good), batch.NextOffset);
        Assert.Equal("Consolato Madrid", batch.Items[0].Cons);
        Assert.Empty(VacancyUploadBatch.Read(path, batch.NextOffset).Items);

        File.WriteAllText(path, string.Concat(Enumerable.Repeat(good, 150)));
        Assert.Equal(100, VacancyUploadBatch.Read(path, 0).Items.Count);
    }

    [Fact]
    public async Task AFailedPostKeepsTheCursorAndTheUploaderMovesOnToTheNextMonth()
    {
        using var dir = new TempDir();
        var log = new VacancyEventLog(dir.Path, () => Now);
        log.Append(Event(new DateTime(2026, 11, 30, 12, 0, 0, DateTimeKind.Utc)));
        log.Append(Event(Now));
        var status = HttpStatusCode.InternalServerError;
        var handler = new TestHandler(_ => new HttpResponseMessage(status));
        var uploader = new VacancyEventUploader(dir.Path, new HttpClient(handler), "http://127.0.0.1:1/");

        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.False(File.Exists(dir.File("upload-cursor.json")));

        status = HttpStatusCode.OK;
        Assert.Equal(2, await uploader.UploadPendingAsync());
        Assert.Equal(3, handler.Requests.Count);
        Assert.Contains("vagas-2026-12.jsonl", File.ReadAllText(dir.File("upload-cursor.json")));
    }
}
