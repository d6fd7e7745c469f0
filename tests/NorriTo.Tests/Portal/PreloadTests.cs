using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class PreloadTests
{
    private static readonly DateTime T0 = new(2026, 12, 13, 10, 10, 0, DateTimeKind.Utc);

    [Fact]
    public void AWalkIsPlannedFromWhatTheCachesStillNeed()
    {
        using var dir = new TempDir();
        var items = new PortalListCache(dir.File("lists")).PendingItems("pt-BR", T0)
            .Concat(new PortalAssetCache(dir.File("assets")).PendingCalendarItems(T0)).ToList();

        Assert.True(PreloadRules.ShouldOpen(T0, clockTarget: null));
        // Five list items come first, then five calendar files.
        Assert.Equal(10, items.Count);
        Assert.Equal(["bookingtypes", "relationship", "ddl-11", "ddl-17", "ddl-23"], items.Take(5).Select(i => i.Key));
        Assert.All(items.Skip(5), item => Assert.Equal(PreloadGroup.Calendar, item.Group));

        var run = new PreloadRun(items, T0 + PreloadRules.Duration(T0, null));
        var first = run.Next(T0)!;
        run.Replied(first.Key, stored: true, refused: false);
        Assert.Equal(PreloadOutcome.Partial, run.Outcome);
        // One stored reply out of ten leaves the outcome Partial, still in the Form group.
        Assert.Equal((1, PreloadGroup.Form), (run.Finished, run.Group));
    }

    [Fact]
    public void TheWalkOpensInTheQuietPartOfTheHourWithEnoughLead()
    {
        // Starting at 10:10, 10:02 and 10:59 are both outside the window.
        Assert.False(PreloadRules.ShouldOpen(T0.AddMinutes(-8), null));
        Assert.False(PreloadRules.ShouldOpen(T0.AddMinutes(49), null));
        // The walk needs at least 3 minutes of lead before the clock target.
        Assert.True(PreloadRules.ShouldOpen(T0, T0.AddMinutes(3)));
        Assert.False(PreloadRules.ShouldOpen(T0, T0.AddMinutes(2)));
        Assert.Equal(TimeSpan.FromSeconds(60), PreloadRules.Duration(T0, null));
        // With the target 90 s away the walk is cut from 60 s to 40 s, leaving 50 s before the
        // target.
        Assert.Equal(TimeSpan.FromSeconds(40), PreloadRules.Duration(T0, T0.AddSeconds(90)));
        // A target already passed gives the next whole hour as the reference, 11:00 here.
        Assert.Equal(T0.Date.AddHours(11), PreloadRules.Reference(T0, T0.AddMinutes(-1)));
    }

    [Fact]
    public void TheRunPacesRequestsTimesOutRepliesAndStopsOnARefusal()
    {
        var items = new[] { "a", "b", "c", "d" }.Select(k => new PreloadItem(new Uri("https://prenotami.esteri.it/" + k), k, PreloadGroup.Form)).ToList();
        var run = new PreloadRun(items, T0.AddMinutes(1));

        Assert.Equal("a", run.Next(T0)!.Key);
        // While one request is unanswered no other goes out.
        Assert.Null(run.Next(T0.AddSeconds(0.5)));
        // A reply for a key not in flight is ignored.
        run.Replied("x", stored: true, refused: false);
        run.Replied("a", stored: true, refused: false);
        Assert.Null(run.Next(T0.AddSeconds(0.5)));
        // After a reply the next request still waits until 1 s after the previous one.
        Assert.Equal("b", run.Next(T0.AddSeconds(1))!.Key);
        // No reply within 20 s: b counts as finished and c goes out.
        Assert.Null(run.Next(T0.AddSeconds(20)));
        Assert.Equal("c", run.Next(T0.AddSeconds(21))!.Key);
        // A refusal ends the walk even though this reply was stored.
        run.Replied("c", stored: true, refused: true);

        Assert.True(run.IsOver);
        Assert.Null(run.Next(T0.AddSeconds(30)));
        // Finished counts a, the timed-out b and c; Stored counts only a and c.
        Assert.Equal((3, 2, PreloadOutcome.Partial), (run.Finished, run.Stored, run.Outcome));

        // A walk whose deadline has already come sends nothing and ends with Nothing.
        var late = new PreloadRun(items, T0);
        Assert.Null(late.Next(T0));
        Assert.Equal((true, PreloadOutcome.Nothing), (late.IsOver, late.Outcome));
        // An empty walk is over from the start.
        Assert.True(new PreloadRun([], T0).IsOver);
    }
}
