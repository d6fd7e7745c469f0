using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorriTo.Portal;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

// Turns the signals the organizer already fetches during normal operation into
// queued observations: every recorder consumes a response it is handed.
// Repeats are suppressed for content that has not changed, so monitoring does
// not turn into extra upload volume.
public sealed class BookingTelemetryRecorder
{
    private const string SeenFileName = "seen.json";
    /// <summary>
    /// Once the map holds more than 500 fingerprints, the oldest are evicted. An evicted
    /// fingerprint can be enqueued again right away.
    /// </summary>
    private const int MaxSeen = 500;
    public static readonly TimeSpan ProfileRepeat = TimeSpan.FromHours(24);
    public static readonly TimeSpan ObservationRepeat = TimeSpan.FromMinutes(10);
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly BookingTelemetryQueue queue;
    private readonly string directory;
    private readonly Func<bool> enabled;
    private readonly Func<string, string> consulateOf;
    private readonly Func<DateTime> utcNow;
    private Dictionary<string, DateTime>? seen;
    private readonly object sync = new();

    public BookingTelemetryRecorder(BookingTelemetryQueue queue, string directory,
        Func<bool> enabled, Func<string, string> consulateOf, Func<DateTime>? utcNow = null)
    {
        this.queue = queue;
        this.directory = directory;
        this.enabled = enabled;
        this.consulateOf = consulateOf;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    // Called with an allocation snapshot. When no consulate name is given, it is
    // resolved from the snapshot's serviceId.
    public bool NoteProfile(string snapshotJson, string? consulateName)
    {
        try
        {
            if (!enabled()) return false;
            using var doc = JsonDocument.Parse(snapshotJson);
            var root = doc.RootElement;
            if (consulateName == null && root.ValueKind == JsonValueKind.Object
                && Read(root, "serviceId") is { } id) consulateName = consulateOf(id);
            var item = BookingTelemetrySanitizer.ProfileItem(root, consulateName, utcNow());
            // A null item means the sanitizer produced nothing to send. That counts as not
            // recorded, and nothing is queued.
            return item != null && Enqueue(item, ProfileRepeat);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false; // Observation is optional; the booking flow outcome is unchanged.
        }
    }

    // month is a calendar path segment such as "07/2026"; it is normalized to
    // "2026-07".
    public bool NoteCalendar(string serviceId, string month, IEnumerable<CalendarAvailabilityDay> days)
    {
        try
        {
            if (!enabled()) return false;
            var item = BookingTelemetrySanitizer.DaysItem(serviceId, consulateOf(serviceId), MonthRef(month), days, utcNow());
            return item != null && Enqueue(item, ObservationRepeat);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool NoteTimeSlots(string serviceId, string selectedDay, IEnumerable<CalendarTimeSlot> slots)
    {
        try
        {
            // Only the first ten characters of the day are kept, for example "2026-07-15" taken
            // from "2026-07-15T00:00:00".
            if (!enabled() || selectedDay.Length < 10) return false;
            var item = BookingTelemetrySanitizer.HoursItem(serviceId, consulateOf(serviceId),
                selectedDay[..10], slots, utcNow());
            return item != null && Enqueue(item, ObservationRepeat);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Entry point for the HttpClient wrapper. It observes the request payload and
    // the buffered body of a successful response.
    public bool NotePassive(string type, string payload, string body, int statusCode)
    {
        try
        {
            // Only HTTP 200 responses are observed. Other success codes are ignored.
            if (!enabled() || statusCode != 200) return false;
            using var requestDoc = JsonDocument.Parse(payload);
            var request = requestDoc.RootElement;
            if (request.ValueKind != JsonValueKind.Object) return false;
            var dataElement = ParseArray(body);
            if (dataElement == null) return false;

            if (type == "calendar")
            {
                if (Read(request, "_Servizio") is not { } serviceId
                    || Read(request, "selectedDay") is not { Length: >= 7 } day) return false;
                var days = JsonSerializer.Deserialize<List<CalendarAvailabilityDay>>(dataElement.Value, ReadOptions);
                // A JSON array never deserializes to null, because ParseArray returned an array
                // element.
                return NoteCalendar(serviceId, day[..7], days!);
            }
            if (type == "timeslots")
            {
                if (Read(request, "idService") is not { } serviceId
                    || Read(request, "selectedDay") is not { } day) return false;
                var slots = JsonSerializer.Deserialize<List<CalendarTimeSlot>>(dataElement.Value, ReadOptions);
                return NoteTimeSlots(serviceId, day, slots!);
            }
            return false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException
                                         or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // The array may arrive JSON-encoded as a string, possibly more than once.
    public static JsonElement? ParseArray(string body)
    {
        var current = body;
        // At most four layers of string encoding are unwrapped. Deeper nesting, or any value that
        // is not a string or an array, yields null.
        for (var depth = 0; depth < 4; depth++)
        {
            using var doc = JsonDocument.Parse(current);
            // Clone is required because the document is disposed when this iteration ends.
            if (doc.RootElement.ValueKind == JsonValueKind.Array) return doc.RootElement.Clone();
            if (doc.RootElement.ValueKind != JsonValueKind.String) return null;
            current = doc.RootElement.GetString() ?? string.Empty;
        }
        return null;
    }

    private static string? Read(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static string MonthRef(string month)
    {
        var parts = month.Split('/');
        // Only "MM/yyyy" is rewritten, for example "07/2026" becomes "2026-07". Any other shape is
        // returned unchanged.
        return parts.Length == 2 && parts[0].Length == 2 && parts[1].Length == 4
            ? parts[1] + "-" + parts[0]
            : month;
    }

    // Bounded dedupe memory. Keyed by observation kind+content, so a change in
    // availability still reaches the cloud even inside the repeat window.
    private bool Enqueue(JsonObject item, TimeSpan repeat)
    {
        // This throws if the sanitizer omits "k" or makes it a non-string. NotePassive catches the
        // resulting InvalidOperationException, but the other Note methods do not.
        var fingerprint = item["k"]!.GetValue<string>() + ":" + BookingTelemetrySanitizer.ContentHash(item);
        var now = utcNow();
        lock (sync)
        {
            var map = LoadSeen();
            // A previous timestamp in the future does not suppress the item. This keeps a clock
            // moved backwards from blocking a fingerprint until the clock catches up.
            if (map.TryGetValue(fingerprint, out var previous) && now - previous < repeat && now >= previous)
                return false;
            map[fingerprint] = now;
            if (map.Count > MaxSeen)
            {
                // Ties at the same timestamp are evicted in dictionary order, which is
                // unspecified.
                foreach (var stale in map.OrderBy(p => p.Value).Take(map.Count - MaxSeen).Select(p => p.Key).ToList())
                    map.Remove(stale);
            }
            // The seen map is saved before the item is queued. If queueing fails afterwards, the
            // observation stays suppressed for its repeat window.
            SaveSeen(map);
        }
        queue.Enqueue(item);
        return true;
    }

    private Dictionary<string, DateTime> LoadSeen()
    {
        if (seen != null) return seen;
        try
        {
            var file = Path.Combine(directory, SeenFileName);
            if (File.Exists(file))
                seen = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // An unreadable or corrupt seen file starts an empty map. That map is cached even when no
        // file exists.
        return seen ??= new Dictionary<string, DateTime>(StringComparer.Ordinal);
    }

    private void SaveSeen(Dictionary<string, DateTime> map)
    {
        try
        {
            AtomicFile.WriteAllText(Path.Combine(directory, SeenFileName), JsonSerializer.Serialize(map));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Forget()
    {
        lock (sync)
        {
            // The cache is replaced before the file is deleted. If deletion fails, a later load
            // still uses the empty cache for the rest of the process.
            seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            try { File.Delete(Path.Combine(directory, SeenFileName)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
