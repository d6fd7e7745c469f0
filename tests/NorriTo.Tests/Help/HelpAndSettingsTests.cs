using NorriTo.Help;
using NorriTo.Portal;
using NorriTo.Settings;

namespace NorriTo.Tests.Help;

public class HelpAndSettingsTests
{
    [Fact]
    public void HelpFindsTheTopicForWhatIsOnScreen()
    {
        var topic = HelpCatalog.TopicFor(HelpCatalog.ContextFor(PortalScreen.Calendar, false, false));

        Assert.Equal(("calendar", "help.topic.calendar.title"), (topic.Id, topic.TitleKey));
        // The shot file name is topic id, a hyphen, the slug and ".png": "calendar" + "-" +
        // "buttons-free" + ".png".
        Assert.Equal("calendar-buttons-free.png", topic.ShotFileName("buttons-free"));
        // The License context resolves to the very object found by id, not an equal copy.
        Assert.Same(HelpCatalog.Find("LICENSE"), HelpCatalog.TopicFor(HelpContext.License));
        Assert.Null(HelpCatalog.Find("missing"));
        Assert.Equal("help.group.support", HelpCatalog.GroupKey(HelpGroup.Support));
        // There are 20 shots across all topics, and no two share a file name.
        Assert.Equal(20, HelpCatalog.AllShots().Count());
        Assert.Equal(HelpCatalog.AllShots().Count(), HelpCatalog.AllShots().Select(s => s.FileName).Distinct().Count());
    }

    /// <summary>
    /// Monitor beats the Login screen and the services flag beats Authenticated, but Challenge
    /// stays Troubleshooting with the flag set; no screen gives General.
    /// </summary>
    [Theory]
    [InlineData(PortalScreen.Login, false, true, HelpContext.Monitor)]
    [InlineData(PortalScreen.Booking, false, false, HelpContext.Form)]
    [InlineData(PortalScreen.Challenge, true, false, HelpContext.Troubleshooting)]
    [InlineData(PortalScreen.Authenticated, true, false, HelpContext.Services)]
    [InlineData(null, false, false, HelpContext.General)]
    public void ContextForRules(PortalScreen? screen, bool onServices, bool monitor, HelpContext expected)
        => Assert.Equal(expected, HelpCatalog.ContextFor(screen, onServices, monitor));

    [Fact]
    public void HelpBodiesParse()
    {
        // The body mixes CRLF and LF ends, a leading indent and a blank line, and also holds
        // "100." that is no step, a bare "##" that is no subhead, and an unpaired "**".
        const string body = "## Start\r\n\r\n  - a **bold** point\n! note\n1. first\n100. not a step\n@shot:window\n##\nplain **unpaired";

        Assert.Equal(
            [new HelpBlock(HelpBlockKind.Subhead, "Start"), new HelpBlock(HelpBlockKind.Bullet, "a **bold** point"),
             new HelpBlock(HelpBlockKind.Note, "note"), new HelpBlock(HelpBlockKind.Step, "first", 1),
             new HelpBlock(HelpBlockKind.Paragraph, "100. not a step"), new HelpBlock(HelpBlockKind.Shot, "window"),
             new HelpBlock(HelpBlockKind.Paragraph, "##"), new HelpBlock(HelpBlockKind.Paragraph, "plain **unpaired")],
            HelpText.ParseBody(body));
        Assert.Equal([new HelpRun("a ", false), new HelpRun("bold", true), new HelpRun(" point", false)], HelpText.ParseInline("a **bold** point"));
        Assert.Equal([new HelpRun("b", true)], HelpText.ParseInline("**b**"));
        Assert.Equal([new HelpRun("plain **unpaired", false)], HelpText.ParseInline("plain **unpaired"));
        // Plain text joins block texts with single spaces, drops bold markers and shot lines, and
        // keeps unpaired markers.
        Assert.Equal("Start a bold point note first 100. not a step ## plain **unpaired", HelpText.PlainText(body));
        Assert.Equal(["window"], HelpText.ShotSlugs(body));
        // A whitespace-only body yields no blocks at all.
        Assert.Empty(HelpText.ParseBody(" "));
    }

    [Fact]
    public void TheSettingsMenuFlattensAndNamesWhatMoved()
    {
        var flat = SettingsMenuModel.Flatten().Select(n => n.Id).ToList();
        var leaves = SettingsMenuModel.Leaves().Select(n => n.Id).ToList();

        // Groups come before their own items, so Account's items sit between it and the Fill
        // group.
        Assert.Equal(["AccountGroupMenuItem", "LicenseMenuItem", "ChangeCredentialsMenuItem", "FillGroupMenuItem"], flat.Take(4));
        // Separators are not nodes of the flattened menu.
        Assert.DoesNotContain("-", flat);
        // Of 11 nodes, 8 are leaves and 3 are not.
        Assert.Equal(11, flat.Count);
        Assert.Equal(8, leaves.Count);
        Assert.Equal("AboutMenuItem", leaves[^1]);
        Assert.Equal("F1", SettingsMenuModel.Leaves().Single(n => n.Id == "HelpMenuItem").Shortcut);
        // Every item of the old menu is either still a leaf or was relocated.
        Assert.Empty(SettingsMenuModel.PreviousItemIds.Except(leaves).Except(SettingsMenuModel.Relocated.Select(r => r.PreviousId)));
        Assert.Equal(SettingsPlace.Monitor, SettingsMenuModel.Relocated.Single(r => r.Setting == "TelemetryEnabled").Place);
    }
}
