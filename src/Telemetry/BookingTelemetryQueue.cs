using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

// At-least-once local buffer for privacy-safe booking observations. One durable
// queue only: profile changes, calendar days and time slots all leave the device
// in the same bounded batches.
// Lines past their retention (or corrupt) are discarded on contact rather than
// forwarded late -- old information is not worth keeping once it has expired.
public sealed class BookingTelemetryQueue
{
    /// <summary>
    /// The queue is one UTF-8 line of JSON per observation, and every operation rewrites the whole
    /// file under the lock.
    /// </summary>
    public const string FileName = "queue.jsonl";
    public const int MaxItems = 300;
    public const long MaxBytes = 4L * 1024 * 1024;
    // An observation older than this is discarded instead of uploaded.
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(6);
    /// <summary>
    /// The encoder writes no byte-order mark, so the first line parses the same as every other
    /// line.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);

    private readonly string directory;
    private readonly Func<DateTime> utcNow;
    private readonly object sync = new();

    public BookingTelemetryQueue(string directory, Func<DateTime>? utcNow = null)
    {
        this.directory = directory;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    private string QueuePath => Path.Combine(directory, FileName);

    public void Enqueue(JsonObject item)
    {
        var line = item.ToJsonString();
        lock (sync)
        {
            var lines = ReadLines();
            lines.Add(line);
            Trim(lines);
            Write(lines);
        }
    }

    public IReadOnlyList<string> Peek(int maxItems, int maxBytes)
    {
        lock (sync)
        {
            var all = ReadLines();
            // Expired observations are dropped here, before the batch is built.
            var fresh = all.Where(IsFresh).ToList();
            // The pruned list is written back only when something was dropped, so a peek with
            // nothing stale does not touch the disk.
            if (fresh.Count != all.Count) Write(fresh);

            var result = new List<string>();
            var bytes = 0;
            foreach (var line in fresh)
            {
                // The cost of a line includes its "\n" separator, which matches the file size that
                // Trim measures.
                var cost = Utf8.GetByteCount(line) + 1;
                // The first line is always taken, even when it is larger than maxBytes, so one
                // oversized line cannot stall uploads. For example, a 130 KB line is sent alone in
                // a 120 KB batch.
                if (result.Count > 0 && (result.Count >= maxItems || bytes + cost > maxBytes)) break;
                result.Add(line);
                bytes += cost;
            }
            return result;
        }
    }

    // Only the accepted prefix leaves the queue: an uploader that posts a batch and
    // fails to receive the acknowledgement must not drop lines it never sent.
    public void Remove(int count)
    {
        lock (sync)
        {
            var lines = ReadLines();
            // Skip with a count larger than the queue leaves it empty, and Write then deletes the
            // file.
            Write(lines.Skip(count).ToList());
        }
    }

    public int Count
    {
        get { lock (sync) return ReadLines().Count; }
    }

    public void Clear()
    {
        lock (sync)
        {
            try { if (File.Exists(QueuePath)) File.Delete(QueuePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private bool IsFresh(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            // A line with no "t" string, or with a "t" that will not parse, counts as expired.
            // Timestamps without an offset are read as UTC.
            return doc.RootElement.TryGetProperty("t", out var when)
                   && when.ValueKind == JsonValueKind.String
                   && DateTime.TryParse(when.GetString(), null,
                       System.Globalization.DateTimeStyles.AdjustToUniversal
                       | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
                   && utcNow() - t <= MaxAge;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The oldest lines go first. The count cap applies before the byte cap, and the newest line is
    /// always kept even when it alone exceeds MaxBytes.
    /// </summary>
    private static void Trim(List<string> lines)
    {
        while (lines.Count > MaxItems) lines.RemoveAt(0);
        var bytes = lines.Sum(l => (long)Utf8.GetByteCount(l) + 1);
        while (lines.Count > 1 && bytes > MaxBytes)
        {
            bytes -= Utf8.GetByteCount(lines[0]) + 1;
            lines.RemoveAt(0);
        }
    }

    private List<string> ReadLines()
    {
        try
        {
            if (!File.Exists(QueuePath)) return new List<string>();
            // Blank lines are skipped, so the trailing "\n" that Write adds never becomes an empty
            // item.
            return File.ReadAllLines(QueuePath, Utf8).Where(l => l.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is treated as empty. The next write will then replace its
            // contents.
            return new List<string>();
        }
    }

    private void Write(List<string> lines)
    {
        try
        {
            // An empty queue is stored as no file at all, never as a zero-length file.
            if (lines.Count == 0)
            {
                if (File.Exists(QueuePath)) File.Delete(QueuePath);
                return;
            }
            // Each line ends with "\n", including the last one, so lines appended later stay on
            // their own line.
            AtomicFile.WriteAllText(QueuePath, string.Concat(lines.Select(l => l + "\n")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
