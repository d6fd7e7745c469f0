using System.Text;
using NorriTo.Profiles;

namespace NorriTo.Services;

/// <summary>Per-session capture of the calendar and time-slot exchanges plus passive capture of manual
/// portal navigations. Each file's name shares the session log's stem, linking the files.</summary>
public sealed class FetchCaptureLog
{
    public const long PassiveMaxFileBytes = 10 * 1024 * 1024;
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly string directory;
    private readonly string sessionName;
    private string? calendarPath;
    private string? timeSlotsPath;
    private readonly object sync = new();

    public FetchCaptureLog(string directory, string sessionName)
    {
        this.directory = directory;
        this.sessionName = sessionName;
    }

    public (string Calendar, string TimeSlots) Start(string sessionLogPath)
    {
        Directory.CreateDirectory(directory);
        var calendarFile = Path.Combine(directory, sessionName + "-calendar.txt");
        var timeSlotsFile = Path.Combine(directory, sessionName + "-timeslots.txt");
        calendarPath = calendarFile;
        timeSlotsPath = timeSlotsFile;
        // Both files are truncated at start and begin with the session log path, tying them to
        // that log.
        File.WriteAllText(calendarFile, "Sessão vinculada ao log: " + sessionLogPath + "\r\n\r\n", Utf8);
        File.WriteAllText(timeSlotsFile, "Sessão vinculada ao log: " + sessionLogPath + "\r\n\r\n", Utf8);
        return (calendarFile, timeSlotsFile);
    }

    /// <summary>
    /// Any type other than "calendar" goes to the time-slots file; before Start both paths are null
    /// and writes are skipped.
    /// </summary>
    public string? PathFor(string type) => type == "calendar" ? calendarPath : timeSlotsPath;

    public void SaveExchange(string type, string payload)
    {
        try
        {
            var path = PathFor(type);
            if (path == null) return;
            // The request is ended with the RETORNO header so the matching SaveResponse append
            // completes the entry.
            lock (sync) File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] PAYLOAD\r\n{LogSanitizer.Payload(payload)}\r\nRETORNO\r\n", Utf8);
        }
        catch (Exception) { /* capture never breaks anything */ }
    }

    public void SaveResponse(string type, string response)
    {
        try
        {
            var path = PathFor(type);
            if (path == null) return;
            lock (sync) File.AppendAllText(path, LogSanitizer.Payload(response) + "\r\n\r\n", Utf8);
        }
        catch (Exception) { /* capture never breaks anything */ }
    }

    /// <summary>Passive capture of a manual navigation: payload and response body. Nothing more is
    /// appended once the file passes the size limit.</summary>
    public bool AppendPassive(string path, DateTimeOffset requestedAt, string payload, int statusCode, string body)
    {
        lock (sync)
        {
            // The size check happens before appending, so one entry can push the file past the
            // limit and only later ones are refused; unlike the other writers, IO errors here
            // propagate to the caller.
            if (File.Exists(path) && new FileInfo(path).Length > PassiveMaxFileBytes) return false;
            File.AppendAllText(path, $"[{requestedAt:O}] PAYLOAD (navegação manual; HTTP {statusCode})\r\n{LogSanitizer.Payload(payload)}\r\nRETORNO\r\n{LogSanitizer.Payload(body)}\r\n\r\n", Utf8);
            return true;
        }
    }
}
