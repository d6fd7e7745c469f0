namespace NorriTo.Settings;

public enum SettingsNodeKind
{
    Command,
    Toggle,
    Group,
    Separator,
}

/// <summary>
/// Only Group nodes carry children; all other kinds use an empty array, never null.
/// </summary>
public sealed record SettingsNode(
    string Id,
    SettingsNodeKind Kind,
    string LabelKey,
    IReadOnlyList<SettingsNode> Children,
    string? Shortcut = null)
{
    public static SettingsNode Command(string id, string labelKey, string? shortcut = null)
        => new(id, SettingsNodeKind.Command, labelKey, Array.Empty<SettingsNode>(), shortcut);

    public static SettingsNode Toggle(string id, string labelKey)
        => new(id, SettingsNodeKind.Toggle, labelKey, Array.Empty<SettingsNode>());

    public static SettingsNode Group(string id, string labelKey, params SettingsNode[] children)
        => new(id, SettingsNodeKind.Group, labelKey, children);

    /// <summary>
    /// One shared instance: all separators share the id "-", so ids are not unique once separators
    /// are included.
    /// </summary>
    public static SettingsNode Separator { get; } = new(
        "-",
        SettingsNodeKind.Separator,
        string.Empty,
        Array.Empty<SettingsNode>());
}
