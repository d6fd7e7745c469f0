using NorriTo.Services;

namespace NorriTo.Tests.Services;

public class LogTests
{
    [Fact]
    public void ASessionLogKeepsItsRecentLinesAndNamesItsCaptureFiles()
    {
        using var dir = new TempDir();
        // A capacity of 2 keeps only the two newest lines in memory.
        using var log = new SessionLog(dir.Path, new DateTime(2026, 12, 13, 10, 0, 0, 5), Guid.Empty, recentCapacity: 2);
        // A line written before Start never reaches the file, which ends with two lines.
        log.Write("before start");
        log.Start();
        log.Write("one\ntwo");
        log.Write("three");
        var capture = new FetchCaptureLog(dir.File("capture"), log.SessionName);
        // Exchanges saved before Start are dropped.
        capture.SaveExchange("calendar", "ignored before start");

        var (calendar, timeSlots) = capture.Start(log.Path);
        capture.SaveExchange("calendar", "{\"month\":\n\"12/2026\"}");
        capture.SaveResponse("calendar", "[]");
        log.Dispose();

        // The name joins the start time, down to milliseconds, with the 32 hex digits of the Guid.
        Assert.Equal("session-20261213-100000-005-00000000000000000000000000000000", log.SessionName);
        Assert.Equal(2, log.RecentLines().Count);
        Assert.EndsWith(" one two", log.RecentLines()[0]);
        Assert.Equal(2, File.ReadAllLines(log.Path).Length);
        var text = File.ReadAllText(calendar);
        Assert.StartsWith("Sessão vinculada ao log: " + log.Path, text);
        // Newlines inside a payload become a space. Sections are separated by CRLF.
        Assert.Contains("PAYLOAD\r\n{\"month\": \"12/2026\"}\r\nRETORNO\r\n[]\r\n", text);
        Assert.DoesNotContain("ignored", text);
        Assert.Equal(capture.PathFor("timeslots"), timeSlots);
    }

    [Fact]
    public void PassiveCaptureStopsPastTheSizeCap()
    {
        using var dir = new TempDir();
        var capture = new FetchCaptureLog(dir.Path, "s");
        var path = dir.File("passive.txt");

        Assert.True(capture.AppendPassive(path, DateTimeOffset.UnixEpoch, "p", 200, "b"));
        // Once the file is past PassiveMaxFileBytes, the next append is refused and returns false.
        using (var file = File.OpenWrite(path)) file.SetLength(FetchCaptureLog.PassiveMaxFileBytes + 1);
        Assert.False(capture.AppendPassive(path, DateTimeOffset.UnixEpoch, "p", 200, "b"));
    }

    [Fact]
    public void TheLogSanitizerShortensAndStripsQueries()
    {
        Assert.Equal("<null>", LogSanitizer.Value(null));
        Assert.Equal("https://prenotami.esteri.it/Services", LogSanitizer.Value(new Uri("https://prenotami.esteri.it/Services?token=x#y")));
        Assert.Equal("https://a.example/p", LogSanitizer.Value("https://a.example/p?q=1"));
        // Long values are cut, so 600 characters in gives 503 out.
        Assert.Equal(503, LogSanitizer.Value(new string('x', 600)).Length);
        Assert.Equal("<empty>", LogSanitizer.Payload(" "));
        // CR and LF each become a space, which leaves two spaces.
        Assert.Equal("a  b", LogSanitizer.Payload("a\r\nb"));
        Assert.EndsWith("...<truncated>", LogSanitizer.Payload(new string('x', 20001)));
        // For attachment statuses the arguments are hidden entirely.
        Assert.Equal("<omitidos>", LogSanitizer.StatusArguments("status.attachmentCaptured", ["cv.pdf"]));
        Assert.Equal("a | <null>", LogSanitizer.StatusArguments("status.other", ["a", null]));
        Assert.Equal("not a url", LogSanitizer.Url("not a url"));
    }
}
