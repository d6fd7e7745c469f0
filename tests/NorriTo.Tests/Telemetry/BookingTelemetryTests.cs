using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorriTo.Portal;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Telemetry;

public class BookingTelemetryTests
{
    private static readonly DateTime Now = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One option text is an email address and one label holds a run of digits, so the sanitizer
    /// has personal values to drop.
    /// </summary>
    private const string Snapshot = """
        {"serviceId":"4996","fields":[
          {"key":"TypeOfBookingDDL","tag":"select","type":"select-one","label":"Tipo *","required":true,
           "options":[{"v":"1","t":"Singola"},{"v":"2","t":"Multipla"}]},
          {"key":"ddlCity","tag":"select","type":"select-one","options":[{"v":"1","t":"Roma"},{"v":"2","t":"ana@example.com"}]},
          {"key":"otpCode","tag":"input","type":"text"},
          {"key":"notes","tag":"input","type":"text","label":"call 333 123 456","placeholder":"Note"}]}
        """;

    /// <summary>
    /// Telemetry is always enabled here, and every service maps to the same consulate name.
    /// </summary>
    private static BookingTelemetryRecorder Recorder(BookingTelemetryQueue queue, string dir, Func<DateTime> clock) =>
        new(queue, dir, () => true, _ => "Consolato Generale di Madrid", clock);

    [Fact]
    public async Task ObservationsAreQueuedAndReachTheCollector()
    {
        await using var server = await StandIn.StartAsync();
        using var dir = new TempDir();
        var queue = new BookingTelemetryQueue(dir.Path, () => Now);
        var recorder = Recorder(queue, dir.Path, () => Now);

        Assert.True(recorder.NoteProfile(Snapshot, null));
        Assert.True(recorder.NoteCalendar("4996", "12/2026", [new CalendarAvailabilityDay("15/12/2026", 3, 2)]));
        Assert.True(recorder.NoteTimeSlots("4996", "2026-12-15T00:00:00", [new CalendarTimeSlot(7, new(9, 5), new(9, 30), 2, 1)]));
        // The passive body is passed as a JSON string, serialized once more.
        Assert.True(recorder.NotePassive("timeslots", """{"idService":"4996","selectedDay":"2026-12-16"}""",
            JsonSerializer.Serialize("""[{"IdCalendarioServizioGiornaliero":8,"OrarioInizioFascia":{"Hours":10,"Minutes":0},"OrarioFineFascia":{"Hours":10,"Minutes":30},"SlotLiberi":1,"SlotRimanenti":1}]"""), 200));

        var uploader = new BookingTelemetryUploader(queue, new HttpClient(), server.BaseUrl, () => true, () => Now);
        // All four queued items go up in one batch. The collector logs the item count.
        Assert.Equal(4, await uploader.UploadPendingAsync());
        Assert.Equal(0, queue.Count);
        Assert.Contains(server.Log, line => line.StartsWith("/booking-data: ") && line.EndsWith(", 4 item(s)"));
    }

    [Fact]
    public void TheSanitizerSendsStructureNeverPersonalValues()
    {
        using var doc = JsonDocument.Parse(Snapshot);
        // The newline in the consulate name becomes a space.
        var item = BookingTelemetrySanitizer.ProfileItem(doc.RootElement, "Consolato\nGenerale", Now)!;
        var fields = item["fields"]!.AsArray();

        Assert.Equal(("profile", "4996", "Consolato Generale", "2026-12-13T10:00:00Z"),
            ((string)item["k"]!, (string)item["svc"]!, (string)item["cons"]!, (string)item["t"]!));
        // otpCode is left out. The other fields keep their order.
        Assert.Equal(["TypeOfBookingDDL", "ddlCity", "notes"], fields.Select(f => (string)f!["key"]!));
        // Options are sent as [value, text] pairs.
        Assert.Equal("""[["1","Singola"],["2","Multipla"]]""", fields[0]!["opts"]!.ToJsonString());
        // One personal option drops the whole list; the count stays.
        Assert.Equal((2, null), ((int)fields[1]!["optN"]!, fields[1]!["opts"]));
        // The label with a digit run is dropped, and the placeholder stays.
        Assert.Null(fields[2]!["label"]);
        Assert.Equal("Note", (string)fields[2]!["ph"]!);
    }

    [Fact]
    public void TooManyFieldsDaysOrSlotsRejectTheSample()
    {
        // 151 fields, 63 days and 97 slots are each one past what a sample accepts; 62 days still
        // pass.
        var fields = string.Join(",", Enumerable.Range(0, 151).Select(i => $$"""{"key":"f{{i}}","tag":"input","type":"text"}"""));
        using var doc = JsonDocument.Parse($$"""{"serviceId":"4996","fields":[{{fields}}]}""");
        var days = Enumerable.Range(0, 63).Select(i => new CalendarAvailabilityDay(new DateTime(2026, 1, 1).AddDays(i).ToString("yyyy-MM-dd"), 1, 1));
        var slots = Enumerable.Range(1, 97).Select(i => new CalendarTimeSlot(i, new(9, 0), new(9, 30), 1, 1));

        Assert.Null(BookingTelemetrySanitizer.ProfileItem(doc.RootElement, null, Now));
        Assert.Null(BookingTelemetrySanitizer.DaysItem("4996", null, "2026-01", days, Now));
        Assert.NotNull(BookingTelemetrySanitizer.DaysItem("4996", null, "2026-01", days.Take(62), Now));
        Assert.Null(BookingTelemetrySanitizer.HoursItem("4996", null, "2026-01-01", slots, Now));
        // A malformed service id also gives null.
        Assert.Null(BookingTelemetrySanitizer.HoursItem("49960000x", null, "2026-01-01", [], Now));
        // This text is rejected whole, so CleanText gives null.
        Assert.Null(BookingTelemetrySanitizer.CleanText("RSSMRA85T10A562S", 50));
        // Spaces and hyphens do not break the run: "12 34-56" counts 6 digits.
        Assert.Equal(6, BookingTelemetrySanitizer.DigitRun("12 34-56"));
    }

    [Fact]
    public void RepeatsAreSuppressedForTheirWindowAndPassiveCallsNeedA200()
    {
        using var dir = new TempDir();
        var now = Now;
        var queue = new BookingTelemetryQueue(dir.Path, () => now);
        var recorder = Recorder(queue, dir.Path, () => now);
        const string Payload = """{"_Servizio":"4996","selectedDay":"2026-12-01"}""";
        const string Days = """[{"DateLibere":"2026-12-15","SlotLiberi":1,"SlotRimanenti":1}]""";

        Assert.True(recorder.NoteProfile(Snapshot, null));
        Assert.True(recorder.NotePassive("calendar", Payload, Days, 200));
        now = now.AddMinutes(11);
        // Eleven minutes later a new recorder on the same directory still suppresses the same
        // profile, so suppression lasts beyond one instance.
        Assert.False(Recorder(queue, dir.Path, () => now).NoteProfile(Snapshot, null));
        // The same calendar sample is accepted again after eleven minutes.
        Assert.True(recorder.NotePassive("calendar", Payload, Days, 200));
        // A passive call needs status 200 and a known kind.
        Assert.False(recorder.NotePassive("calendar", Payload, Days, 204));
        Assert.False(recorder.NotePassive("other", Payload, Days, 200));
        now = now.AddHours(24);
        // After another 24 hours the profile is accepted again. That gives four items: profile,
        // calendar, calendar, profile.
        Assert.True(recorder.NoteProfile(Snapshot, null));
        Assert.Equal(4, queue.Count);
    }

    [Fact]
    public void TheQueueIsCappedExpiresOldLinesAndRemovesThePrefix()
    {
        using var dir = new TempDir();
        var now = Now;
        var queue = new BookingTelemetryQueue(dir.Path, () => now);
        queue.Enqueue(new JsonObject { ["t"] = "2026-12-01T00:00:00Z", ["n"] = -1 });
        // 301 lines go in and 300 remain.
        for (var i = 0; i < 300; i++) queue.Enqueue(new JsonObject { ["t"] = "2026-12-13T09:00:00Z", ["n"] = i });

        Assert.Equal(300, queue.Count);
        // Six days and two hours later every line is past its age limit, so Peek returns none and
        // the queue is emptied.
        now = now.AddDays(6).AddHours(2);
        Assert.Empty(queue.Peek(20, 120 * 1024));
        Assert.Equal(0, queue.Count);

        queue.Enqueue(new JsonObject { ["t"] = "2026-12-19T11:00:00Z", ["n"] = 1 });
        queue.Enqueue(new JsonObject { ["t"] = "2026-12-19T11:00:00Z", ["n"] = 2 });
        // Remove(1) drops the oldest line.
        queue.Remove(1);
        Assert.Equal(["""{"t":"2026-12-19T11:00:00Z","n":2}"""], queue.Peek(20, 120 * 1024));
    }

    [Fact]
    public async Task TheUploaderDropsAcceptedAndRejectedBatchesAndBacksOffOnOverload()
    {
        using var dir = new TempDir();
        var now = Now;
        var enabled = true;
        var queue = new BookingTelemetryQueue(dir.Path, () => now);
        var status = HttpStatusCode.TooManyRequests;
        // Every answer carries a Retry-After of two minutes.
        var handler = new TestHandler(_ =>
        {
            var response = new HttpResponseMessage(status);
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMinutes(2));
            return response;
        });
        var uploader = new BookingTelemetryUploader(queue, new HttpClient(handler), "http://127.0.0.1:1", () => enabled, () => now);
        queue.Enqueue(new JsonObject { ["t"] = "2026-12-13T09:00:00Z" });

        // A 429 keeps the item queued and uploads nothing.
        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.Equal(1, queue.Count);
        status = HttpStatusCode.OK;
        // Within the back-off no request is made even though the next answer would be OK, so the
        // handler still holds one request.
        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.Single(handler.Requests);

        now = now.AddMinutes(2);
        Assert.Equal(1, await uploader.UploadPendingAsync());
        status = HttpStatusCode.BadRequest;
        queue.Enqueue(new JsonObject { ["t"] = "2026-12-13T09:00:00Z" });
        // A 400 drops the batch without counting it as uploaded.
        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.Equal(0, queue.Count);

        queue.Enqueue(new JsonObject { ["t"] = "2026-12-13T09:00:00Z" });
        enabled = false;
        // When disabled, the queue is cleared without sending, so the handler ends with three
        // requests.
        Assert.Equal(0, await uploader.UploadPendingAsync());
        Assert.Equal(0, queue.Count);
        Assert.Equal(3, handler.Requests.Count);
    }
}
