using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

/// <summary>
/// App usage aggregated over a period: how many sessions were opened, forms filled and forms submitted, when the
/// app was first and last used, and the bookings made, each by its short reference.
/// </summary>
public sealed record UsageSummary(
    int Sessions,
    int Forms,
    int Submits,
    DateTimeOffset? FirstUseAt,
    DateTimeOffset? LastUseAt,
    IReadOnlyList<UsageBooking> Bookings);

/// <summary>
/// Lines are <see cref="UsageKind"/> plus an optional reservation reference, a short hash of the reservation
/// number. One file per month, so a cleanup pass can delete whole files older than the retention period
/// without scanning inside them.
/// </summary>
public sealed class UsageJournal
{
    public const int MaxBookings = 20;

    public static readonly TimeSpan Retention = TimeSpan.FromDays(60);

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly MonthlyJsonl file;

    public UsageJournal(string directory) =>
        this.file = new MonthlyJsonl(directory, utc => $"{utc:yyyy-MM}.jsonl");

    public string Folder => this.file.Folder;

    /// <summary>A short hash of the reservation number, enough to count on, not enough to identify it.</summary>
    public static string BookingRef(string reservationId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("norrito-usage:" + reservationId))).ToLowerInvariant()[..12];

    /// <summary>Appends a usage signal; an I/O fault is swallowed here, never an error for the caller, so the app keeps going.</summary>
    public void Record(UsageKind kind, DateTimeOffset at, string? reservationId = null)
    {
        try
        {
            var line = new Line
            {
                T = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                K = kind.ToString().ToLowerInvariant(),
                R = kind == UsageKind.Booking && !string.IsNullOrEmpty(reservationId) ? BookingRef(reservationId) : null,
            };
            // The file month follows the event time, not the clock, so a late write lands in the
            // month it belongs to.
            this.file.Append(at.UtcDateTime, JsonSerializer.Serialize(line, Options));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Aggregates the signals within inclusive bounds; the summary holds the bookings themselves, one line each, deduplicated and capped at <see cref="MaxBookings"/>.</summary>
    public UsageSummary Summarize(DateTimeOffset since, DateTimeOffset until)
    {
        var sessions = 0;
        var forms = 0;
        var submits = 0;
        DateTimeOffset? first = null;
        DateTimeOffset? last = null;
        var bookings = new List<UsageBooking>();
        foreach (var line in this.ReadLines(since.UtcDateTime, until.UtcDateTime))
        {
            // TryParse failures and stamps outside the inclusive bounds are skipped before any
            // counter moves; the month files read can hold lines outside the range.
            if (!DateTimeOffset.TryParse(line.T, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                || at < since || at > until)
            {
                continue;
            }

            switch (line.K)
            {
                case "open":
                    sessions++;
                    break;
                case "form":
                    forms++;
                    break;
                case "submit":
                    submits++;
                    break;
                case "booking":
                    // A ref must be exactly 12 characters, the length BookingRef produces; a
                    // repeated ref keeps its first stamp, and once 20 are held later bookings are
                    // dropped.
                    if (line.R is { Length: 12 } booking && bookings.Count < MaxBookings
                        && !bookings.Any(b => b.Ref == booking))
                    {
                        bookings.Add(new UsageBooking(booking, at));
                    }
                    break;
                // Unknown kinds go to the next line without touching first or last, so only the
                // four known kinds set the usage span.
                default:
                    continue;
            }

            // Dropped, duplicate or over-cap bookings still move first and last, since they are
            // real use.
            if (first is null || at < first)
            {
                first = at;
            }

            if (last is null || at > last)
            {
                last = at;
            }
        }

        // Bookings are sorted by time only after the cap, so the cap keeps the first 20 in file
        // order, not the earliest 20.
        return new UsageSummary(sessions, forms, submits, first, last, bookings.OrderBy(b => b.At).ToList());
    }

    /// <summary>Removes the journal files older than <see cref="Retention"/> before <paramref name="utcNow"/>; by file, never scans lines.</summary>
    public int Cleanup(DateTime utcNow) => RetentionCleaner.DeleteOlderThan(
        this.Folder,
        "*.jsonl",
        utcNow - Retention);

    /// <summary>Every line of every monthly file of the months reaching the range; unreadable files and malformed lines are skipped.</summary>
    private IEnumerable<Line> ReadLines(DateTime sinceUtc, DateTime untilUtc)
    {
        // Starts at the first of the month of since, so a range that begins mid-month still reads
        // that whole file; for since 2024-03-17 the first file is 2024-03.
        var month = new DateTime(sinceUtc.Year, sinceUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Months are compared against untilUtc, so the month containing until is read even when
        // until falls late in it.
        while (month <= untilUtc)
        {
            var path = this.file.PathFor(month);
            if (File.Exists(path))
            {
                string[] lines;
                try
                {
                    // A file that cannot be read counts as empty, so one locked month does not
                    // stop the summary.
                    lines = File.ReadAllLines(path, Encoding.UTF8);
                }
                catch (IOException)
                {
                    lines = Array.Empty<string>();
                }
                catch (UnauthorizedAccessException)
                {
                    lines = Array.Empty<string>();
                }

                foreach (var raw in lines)
                {
                    Line? parsed = null;
                    try { parsed = JsonSerializer.Deserialize<Line>(raw, Options); }
                    catch (JsonException) { }
                    // Lines without a stamp or kind carry nothing to count and are dropped along
                    // with invalid JSON.
                    if (parsed is null || parsed.T is null || parsed.K is null)
                    {
                        continue;
                    }

                    yield return parsed;
                }
            }

            month = month.AddMonths(1);
        }
    }

    /// <summary>The on-disk shape of a line, with short keys written as they are named here.</summary>
    private sealed class Line
    {
        public string? T { get; set; }

        public string? K { get; set; }

        public string? R { get; set; }
    }
}
