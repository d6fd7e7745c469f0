/*
 * Writes timestamped log lines for one session to a file and keeps the most recent lines in
 * memory. The file name carries the local time down to the millisecond and a GUID, and its stem
 * serves as the session name. Start must run before lines reach disk. Until then, and after
 * Dispose, Write only fills the in-memory buffer. One lock guards the writer and the buffer.
 */
using System.Text;
using System.Text.Json;
using NorriTo.Portal;
using NorriTo.Profiles;

namespace NorriTo.Services;

public sealed class SessionLog : IDisposable
{
    public string Path { get; }
    public string SessionName => System.IO.Path.GetFileNameWithoutExtension(Path);
    private readonly int recentCapacity;
    private StreamWriter? writer;
    private readonly object sync = new();
    private readonly Queue<string> recent = new();

    public SessionLog(string logsDirectory, DateTime localNow, Guid id, int recentCapacity = 400)
    {
        Path = System.IO.Path.Combine(logsDirectory, $"session-{localNow:yyyyMMdd-HHmmss-fff}-{id:N}.log");
        this.recentCapacity = recentCapacity;
    }

    public void Start()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Overwrites any file at the path; AutoFlush puts each line on disk as it is written.
        lock (sync) writer = new StreamWriter(Path, false, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(string message)
    {
        try
        {
            lock (sync)
            {
                // Line breaks in the message are replaced by spaces, so each call yields exactly
                // one line.
                var line = $"{DateTimeOffset.Now:O} {message.Replace("\r", " ").Replace("\n", " ")}";
                writer?.WriteLine(line);
                // Once the buffer holds more than recentCapacity lines, the oldest lines are
                // dropped; with the default of 400, the 401st line evicts the first.
                recent.Enqueue(line);
                while (recent.Count > recentCapacity) recent.Dequeue();
            }
        }
        catch (Exception) { }
    }

    public List<string> RecentLines()
    {
        // Returns a copy, so callers can enumerate it while writes continue.
        lock (sync) return recent.ToList();
    }

    public void Dispose()
    {
        // Clearing writer makes later Write calls skip the file instead of writing to a closed
        // stream.
        try { lock (sync) { writer?.Dispose(); writer = null; } }
        catch
        {
            /* Closing the session's log is best-effort. */
        }
    }
}
