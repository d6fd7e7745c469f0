using System.Net;
using System.Text.Json;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Telemetry;

public class InstallAndUsageTests
{
    /// <summary>
    /// At 23:00 UTC, one hour later already falls on the next UTC day.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 12, 13, 23, 0, 0, DateTimeKind.Utc);

    private static InstallPingService Service(string dir, HttpClient http, string baseUrl, Func<bool> enabled, Func<DateTime> clock) =>
        new(dir, http, baseUrl, enabled, () => "1.2.0", () => "pt-BR", clock);

    [Fact]
    public async Task ThePingIsSentAndDisablingSendsAForget()
    {
        await using var server = await StandIn.StartAsync();
        using var dir = new TempDir();
        var enabled = true;
        var service = Service(dir.Path, new HttpClient(), server.BaseUrl, () => enabled, () => Day1);

        Assert.Equal(InstallPingOutcome.Sent, await service.RunAsync());
        Assert.Matches("^[0-9a-f]{32}$", service.CurrentId);
        // Disable clears the id and sends a forget. A later RunAsync reports Disabled.
        service.Disable();
        enabled = false;
        Assert.Null(service.CurrentId);
        Assert.Equal(InstallPingOutcome.Disabled, await service.RunAsync());

        Assert.Contains(server.Log, line => line.StartsWith("/install-ping: "));
        Assert.Contains(server.Log, line => line.StartsWith("/install-forget: "));
    }

    [Fact]
    public async Task OnePingPerUtcDayAndTheIdSurvivesARetry()
    {
        using var dir = new TempDir();
        var now = Day1;
        var status = HttpStatusCode.ServiceUnavailable;
        var bodies = new List<string>();
        var handler = new TestHandler(request =>
        {
            bodies.Add(request.Content!.ReadAsStringAsync().Result);
            return new HttpResponseMessage(status);
        });
        var service = Service(dir.Path, new HttpClient(handler), "http://127.0.0.1:1", () => true, () => now);

        // A 503 gives Retry and keeps the same id for the next attempt.
        Assert.Equal(InstallPingOutcome.Retry, await service.RunAsync());
        status = HttpStatusCode.NoContent;
        Assert.Equal(InstallPingOutcome.Sent, await service.RunAsync());
        // A second ping on the same UTC day is not due. One hour later it is a new UTC day, so
        // three bodies in all carry one id.
        Assert.Equal(InstallPingOutcome.NotDue, await service.RunAsync());
        now = now.AddHours(1);
        Assert.Equal(InstallPingOutcome.Sent, await service.RunAsync());

        var ids = bodies.Select(b => JsonDocument.Parse(b).RootElement.GetProperty("id").GetString()).Distinct();
        Assert.Equal([service.CurrentId], ids);
        Assert.Equal(3, bodies.Count);
    }

    [Fact]
    public void UsageIsRecordedSummarizedAndCleanedUp()
    {
        using var dir = new TempDir();
        var journal = new UsageJournal(dir.Path);
        var since = new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.Zero);
        journal.Record(UsageKind.Open, since);
        journal.Record(UsageKind.Form, since.AddDays(10));
        journal.Record(UsageKind.Submit, since.AddDays(10));
        journal.Record(UsageKind.Booking, since.AddDays(12), "R-1");
        // A repeated booking ref counts once and keeps its earliest time.
        journal.Record(UsageKind.Booking, since.AddDays(20), "R-1");
        // This open falls after the summary range, so only one session is counted.
        journal.Record(UsageKind.Open, since.AddDays(40));

        var summary = journal.Summarize(since, since.AddDays(20));

        Assert.Equal((1, 1, 1), (summary.Sessions, summary.Forms, summary.Submits));
        Assert.Equal((since, since.AddDays(20)), (summary.FirstUseAt, summary.LastUseAt));
        Assert.Equal([new UsageBooking(UsageJournal.BookingRef("R-1"), since.AddDays(12))], summary.Bookings);

        File.SetLastWriteTimeUtc(Path.Combine(dir.Path, "2026-11.jsonl"), since.UtcDateTime);
        // The November file, 61 days old by then, is removed. The December open still gives one
        // session.
        Assert.Equal(1, journal.Cleanup(since.UtcDateTime.AddDays(61)));
        Assert.Equal(1, journal.Summarize(since, since.AddDays(60)).Sessions);
    }

    [Fact]
    public void SummarizeIgnoresUnknownKindsAndCapsBookings()
    {
        using var dir = new TempDir();
        var journal = new UsageJournal(dir.Path);
        var at = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // Twenty-five bookings are capped at MaxBookings.
        for (var i = 0; i < 25; i++) journal.Record(UsageKind.Booking, at.AddHours(i), $"R-{i}");
        // The unknown kind is ignored, so its earlier time does not move FirstUseAt.
        File.AppendAllText(Path.Combine(dir.Path, "2026-12.jsonl"), """{"T":"2026-11-30T00:00:00.000Z","K":"crash"}""" + "\n");

        var summary = journal.Summarize(at.AddDays(-5), at.AddDays(5));

        Assert.Equal(UsageJournal.MaxBookings, summary.Bookings.Count);
        Assert.Equal(at, summary.FirstUseAt);
        // A range that holds no whole hour contains none of the hourly bookings.
        Assert.Empty(journal.Summarize(at.AddHours(1).AddTicks(1), at.AddHours(2).AddTicks(-1)).Bookings);
    }
}
