using NorriTo.Monitoring;
using NorriTo.Telemetry;

namespace NorriTo.Tests.Telemetry;

public class IncidentTests
{
    private static readonly DateTime Start = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    private static IncidentContext Context(params string[] log) =>
        new("1.2.0", "Windows 11 (x64)", "120.0", "local", "svc-4996", "madrid", "run1", "online", 12, 250, log);

    [Fact]
    public void AClosedIncidentIsJournalledAndReadBack()
    {
        using var dir = new TempDir();
        var now = Start;
        var tracker = new IncidentTracker(IncidentClass.Congestion, () => now);
        tracker.CountTry();
        tracker.RaiseAttention(AttentionLevel.N2);
        // Attention keeps the highest level raised: N2 then N1 records 2.
        tracker.RaiseAttention(AttentionLevel.N1);
        // For 10, 20, 30 and 40 ms, p50 is 30 and the maximum is 40.
        foreach (var ms in new long[] { 40, 10, 30, 20 }) tracker.RecordRequest(ms, 503);
        tracker.RecordError("System.Net.Http.HttpRequestException");
        now = Start.AddMinutes(7);

        var journal = new IncidentJournal(dir.Path);
        // The query is stripped from the log line, the OS loses its parentheses, and "svc-" is
        // removed from the service.
        journal.Append(tracker.Close("recovered", Context("GET https://prenotami.esteri.it/Services?x=1 503")));
        var read = Assert.Single(journal.ReadAll());

        Assert.Equal(("congestion", "recovered", 2, 1), (read.Cls, read.Out, read.Att, read.Tries));
        Assert.Equal((4, 30L, 40L), (read.ReqN, read.ReqP50Ms, read.ReqMaxMs));
        Assert.Equal(now, read.End);
        Assert.Equal(new Dictionary<string, int> { ["503"] = 4 }, read.Status);
        Assert.Equal(("4996", "Windows 11 x64"), (read.Svc, read.Os));
        Assert.Equal(["GET https://prenotami.esteri.it/Services 503"], read.Log);
    }

    [Fact]
    public void CloseCapsStatusesAndErrorsAndLeavesAnOpenIncidentOpen()
    {
        var tracker = new IncidentTracker(IncidentClass.UnknownPage, () => Start);
        // Fifteen distinct statuses are cut to ten. A negative duration counts as 0, so p50 is 0
        // and the maximum is 1.
        for (var status = 400; status < 415; status++) tracker.RecordRequest(-5, status);
        tracker.RecordRequest(1, 400);
        // Repeated errors count once and only the first five are kept.
        foreach (var name in new[] { "A", "B", "A", "C", "D", "E", "F", "`<>" }) tracker.RecordError(name);

        // The "open" outcome leaves End null.
        var incident = tracker.Close("open", Context());

        Assert.Null(incident.End);
        Assert.Equal(10, incident.Status.Count);
        Assert.Equal(2, incident.Status["400"]);
        Assert.Equal(["A", "B", "C", "D", "E"], incident.Err);
        Assert.Equal((0L, 1L), (incident.ReqP50Ms, incident.ReqMaxMs));
        Assert.Equal("unknown_page", incident.Cls);
    }

    [Fact]
    public void TheJournalKeepsOneFilePerMonthSkipsBrokenLinesAndCleansOldFiles()
    {
        using var dir = new TempDir();
        var journal = new IncidentJournal(dir.Path);
        journal.Append(new Incident { Cls = "offline", T = new DateTime(2026, 11, 30, 23, 0, 0, DateTimeKind.Utc) });
        journal.Append(new Incident { Cls = "login", T = Start });
        // The broken line is skipped on reading.
        File.AppendAllText(dir.File("2026-12.jsonl"), "{broken\n");

        Assert.Equal(["offline", "login"], journal.ReadAll().Select(i => i.Cls));
        Assert.True(File.Exists(dir.File("2026-11.jsonl")));

        // A file last written 31 days back is removed by Cleanup.
        File.SetLastWriteTimeUtc(dir.File("2026-11.jsonl"), Start.AddDays(-31));
        Assert.Equal(1, journal.Cleanup(Start));
        Assert.Equal(["login"], journal.ReadAll().Select(i => i.Cls));
    }

    [Fact]
    public void TheLogFilterDropsPersonalLinesAndKeepsTheNewest()
    {
        // Lines with an email, a cookie or a 32-hex token are dropped whole.
        Assert.Null(IncidentLogFilter.CleanLine("login as ana@example.com"));
        Assert.Null(IncidentLogFilter.CleanLine("Set cookie for session"));
        Assert.Null(IncidentLogFilter.CleanLine("run 0123456789abcdef0123456789abcdef"));
        Assert.Equal("GET https://a.example/p", IncidentLogFilter.CleanLine("GET https://a.example/p?id=0123456789abcdef0123456789abcdef#x"));
        Assert.Equal("a b", IncidentLogFilter.CleanLine(" a\nb "));

        var kept = IncidentLogFilter.Clean(Enumerable.Range(1, 250).Select(i => $"line {i}"));
        Assert.Equal(200, kept.Count);
        Assert.Equal("line 51", kept[0]);
    }
}
