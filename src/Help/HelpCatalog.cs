using NorriTo.Portal;

namespace NorriTo.Help;

/// <summary>
/// A <i>topic</i> is one theme of the help, not one word or button. Each topic names its resource
/// keys and the screenshots it shows.
/// </summary>
public sealed record HelpTopic(
    string Id,
    HelpGroup Group,
    IReadOnlyList<HelpContext> Contexts,
    IReadOnlyList<string> Shots)
{
    /// <summary>
    /// Resource keys are built from Id, so renaming a topic id orphans its strings and screenshot
    /// files.
    /// </summary>
    public string TitleKey => $"help.topic.{Id}.title";

    public string SummaryKey => $"help.topic.{Id}.summary";

    public string BodyKey => $"help.topic.{Id}.body";

    public string ShotCaptionKey(string slug) => $"help.topic.{Id}.shot.{slug}";

    /// <summary>The file name of a screenshot image.</summary>
    public string ShotFileName(string slug) => $"{Id}-{slug}.png";
}

/// <summary>Which chapter of the help shows a topic, also used to group the topic list.</summary>
public enum HelpGroup
{
    Begin,
    Prepare,
    Book,
    Support,
}

/// <summary>The help as data. Order is the reading order of the chapters and of the list.</summary>
public static class HelpCatalog
{
    /// <summary>
    /// This matches Topics[0], which TopicFor uses as its fallback.
    /// </summary>
    public const string FirstTopicId = "start";

    /// <summary>
    /// The list order is the display order. "settings" and "plans" have no contexts, so they are
    /// reached only through Find or the list, never through TopicFor.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } =
    [
        new(
            "start",
            HelpGroup.Begin,
            [HelpContext.General],
            ["window"]),
        new(
            "login",
            HelpGroup.Begin,
            [HelpContext.Login],
            ["save-login", "login-buttons"]),
        new(
            "settings",
            HelpGroup.Begin,
            [],
            ["menu"]),
        new(
            "forms",
            HelpGroup.Prepare,
            [HelpContext.SavedForms],
            ["list", "detail"]),
        new(
            "services",
            HelpGroup.Prepare,
            [HelpContext.Services],
            ["list", "clock"]),
        new(
            "form",
            HelpGroup.Prepare,
            [HelpContext.Form],
            ["fill", "resubmit"]),
        new(
            "otp",
            HelpGroup.Prepare,
            [HelpContext.AutoOtp],
            ["button", "auto-otp"]),
        new(
            "calendar",
            HelpGroup.Book,
            [HelpContext.Calendar],
            ["buttons", "buttons-free"]),
        new(
            "monitor",
            HelpGroup.Book,
            [HelpContext.Monitor, HelpContext.MonitorSetup],
            ["start", "running"]),
        new(
            "plans",
            HelpGroup.Support,
            [],
            ["badge"]),
        new(
            "license",
            HelpGroup.Support,
            [HelpContext.License],
            ["window", "pass"]),
        new(
            "troubleshooting",
            HelpGroup.Support,
            [HelpContext.Troubleshooting],
            ["status-bar"]),
    ];

    /// <summary>
    /// The match is case-insensitive, so ids must stay unique ignoring case, or the earlier topic
    /// hides the later one.
    /// </summary>
    public static HelpTopic? Find(string id) =>
        Topics.FirstOrDefault(topic =>
            string.Equals(topic.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The topic that owns a context; falls back to the first topic for an unmapped one.</summary>
    public static HelpTopic TopicFor(HelpContext context) =>
        Topics.FirstOrDefault(topic => topic.Contexts.Contains(context)) ?? Topics[0];

    /// <summary>
    /// The page the portal is showing right now, for the menu's "help on this page". Monitor wins
    /// over the section.
    /// </summary>
    public static HelpContext ContextFor(PortalScreen? screen, bool onServicesPage, bool monitorActive)
    {
        // An active monitor overrides every screen, including Login and Challenge.
        if (monitorActive) return HelpContext.Monitor;
        // A null screen, or any screen without its own arm, falls to Services or General depending
        // on onServicesPage.
        return screen switch
        {
            PortalScreen.Booking => HelpContext.Form,
            PortalScreen.Calendar => HelpContext.Calendar,
            PortalScreen.Login => HelpContext.Login,
            PortalScreen.Challenge => HelpContext.Troubleshooting,
            _ => onServicesPage ? HelpContext.Services : HelpContext.General,
        };
    }

    /// <summary>Resource id of a group heading in the topic list.</summary>
    public static string GroupKey(HelpGroup group) =>
        $"help.group.{group.ToString().ToLowerInvariant()}";

    /// <summary>Every screenshot the catalog promises, as (topic, slug, fileName).</summary>
    public static IEnumerable<(HelpTopic Topic, string Slug, string FileName)> AllShots() =>
        Topics.SelectMany(topic => topic.Shots.Select(slug => (topic, slug, topic.ShotFileName(slug))));
}
