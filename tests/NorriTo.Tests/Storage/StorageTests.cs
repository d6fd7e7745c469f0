using NorriTo.Storage;

namespace NorriTo.Tests.Storage;

public class StorageTests
{
    [Fact]
    public void FilesAreWrittenWholeAppendedByMonthAndRetired()
    {
        using var dir = new TempDir();
        var path = dir.File("a/b/state.json");
        AtomicFile.WriteAllText(path, "old");
        // The second write replaces the whole file, and no temporary file is left beside it
        // (checked below).
        AtomicFile.WriteAllText(path, "new");

        var monthly = new MonthlyJsonl(dir.File("journal"), utc => $"{utc:yyyy-MM}.jsonl");
        // Files are named by UTC month, so the second and third entries share one file.
        monthly.Append(new DateTime(2026, 11, 30, 23, 30, 0, DateTimeKind.Utc), "{\"n\":1}");
        monthly.Append(new DateTime(2026, 12, 1, 0, 30, 0, DateTimeKind.Utc), "{\"n\":2}");
        monthly.Append(new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Utc), "{\"n\":3}");

        Assert.Equal("new", File.ReadAllText(path));
        Assert.Equal(["state.json"], Directory.GetFiles(dir.File("a/b")).Select(Path.GetFileName));
        Assert.Equal("{\"n\":2}\n{\"n\":3}\n", File.ReadAllText(monthly.PathFor(new DateTime(2026, 12, 31, 0, 0, 0, DateTimeKind.Utc))));
        Assert.Equal(dir.File("journal/2026-11.jsonl"), monthly.PathFor(new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc)));

        var cutoff = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        // Files written before the cutoff are deleted. The one written exactly at the cutoff is
        // kept.
        File.SetLastWriteTimeUtc(dir.File("journal/2026-11.jsonl"), cutoff.AddSeconds(-1));
        File.SetLastWriteTimeUtc(dir.File("journal/2026-12.jsonl"), cutoff);
        Assert.Equal(1, RetentionCleaner.DeleteOlderThan(dir.File("journal"), "*.jsonl", cutoff));
        Assert.Equal(["2026-12.jsonl"], Directory.GetFiles(dir.File("journal")).Select(Path.GetFileName));
        // A missing directory gives 0 instead of throwing.
        Assert.Equal(0, RetentionCleaner.DeleteOlderThan(dir.File("missing"), "*", cutoff));
    }
}
