using System.Collections;

namespace NorriTo.Settings;

/// <summary>
/// A setting that used to live in the tray menu and now lives in a settings window. Held
/// here, apart from the leaves, so the relocation is a fact the tests check rather than one
/// traceable only by reading <c>Tray/Tray.cs</c>.
/// </summary>
public sealed record RelocatedSetting(
    string PreviousId,
    SettingsPlace Place,
    string LabelKey,
    string? Setting);

/// <summary>
/// The settings menu as a tree, and the few queries the tests and the renderer ask of it.
/// Everything punctuation-like — whether the menu is clipped, where a separator falls — is a
/// question of position in this tree, not something reconstructed from a flat name list.
/// </summary>
public static class SettingsMenuModel
{
    /// <summary>The menu as the user organises it: three headed groups and the header toggle, then About.</summary>
    public static IReadOnlyList<SettingsNode> Root { get; } =
    [
        SettingsNode.Group("AccountGroupMenuItem", "settings.group.account",
            SettingsNode.Command("LicenseMenuItem", "settings.license"),
            SettingsNode.Command("ChangeCredentialsMenuItem", "settings.changeCredentials")),

        SettingsNode.Group("FillGroupMenuItem", "settings.group.fill",
            SettingsNode.Command("SavedProfilesMenuItem", "settings.savedProfiles"),
            SettingsNode.Command("AutoOtpMenuItem", "settings.autoOtp")),

        SettingsNode.Toggle("HeaderMenuItem", "settings.header"),

        SettingsNode.Group("HelpGroupMenuItem", "settings.group.help",
            SettingsNode.Command("HelpMenuItem", "help.menu", "F1"),
            SettingsNode.Command("ReportProblemMenuItem", "settings.reportProblem")),

        SettingsNode.Separator,
        SettingsNode.Command("AboutMenuItem", "about.button"),
    ];

    /// <summary>
    /// Every node, groups included, each followed by its children. Separators are
    /// spacing, not settings, and play no part in that enumeration.
    /// </summary>
    public static IEnumerable<SettingsNode> Flatten(
        IEnumerable<SettingsNode>? nodes = null) =>
        (nodes ?? Root).Where(n => n.Kind != SettingsNodeKind.Separator)
            .SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    /// <summary>The controls themselves — everything except the headings.</summary>
    public static IEnumerable<SettingsNode> Leaves() =>
        Flatten().Where(n => n.Kind != SettingsNodeKind.Group);

    /// <summary>
    /// Settings moved out of the tray menu into the settings window. Listed
    /// apart from <see cref="Root"/>, so the old menu and the new surface can both be checked.
    /// </summary>
    public static IReadOnlyList<RelocatedSetting> Relocated { get; } =
    [
        new("UpdateAutoMenuItem", SettingsPlace.About,
            "about.updates.auto", "UpdateCheckEnabled"),
        new("UpdateCheckNowMenuItem", SettingsPlace.About,
            "about.updates.checkNow", null),
        new("BookingTelemetryMenuItem", SettingsPlace.About,
            "about.bookingTelemetry", "BookingTelemetryEnabled"),
        new("TelemetryMenuItem", SettingsPlace.Monitor,
            "monitor.window.telemetry", "TelemetryEnabled")
    ];

    /// <summary>
    /// The settings menu as it read before the settings window: the old spellings, kept by
    /// value so they can be compared without reference to the surface they once bound.
    /// </summary>
    public static IReadOnlyList<string> PreviousItemIds { get; } =
    [
        "HeaderMenuItem", "AutoOtpMenuItem", "ChangeCredentialsMenuItem", "LicenseMenuItem",
        "SavedProfilesMenuItem", "TelemetryMenuItem", "HelpMenuItem", "ReportProblemMenuItem",
        "UpdateAutoMenuItem", "UpdateCheckNowMenuItem", "BookingTelemetryMenuItem", "AboutMenuItem",
    ];
}
