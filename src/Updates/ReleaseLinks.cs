namespace NorriTo.Updates;

/// <summary>
/// Where a version's release notes live on the site. A language without its own entry falls back
/// to the default one rather than linking nowhere.
/// </summary>
public static class ReleaseLinks
{
    // language code -> (site-relative base, URL segment)
    private static readonly Dictionary<string, (string Base, string Segment)> Translated
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["pt-BR"] = ("", "versoes"),
        };

    /// <summary>
    /// An unknown or null language falls back to the pt-BR entry, so this lookup must stay present
    /// in the table.
    /// </summary>
    private static (string Base, string Segment) For(string? language)
        => language != null && Translated.TryGetValue(language, out var t) ? t : Translated["pt-BR"];

    private const string SiteBase = "https://norrito.example";

    /// <summary>The release-notes list, in the reader's language.</summary>
    public static string ListUrl(string? language)
    {
        var (basePath, segment) = For(language);
        return $"{SiteBase}{basePath}/{segment}/";
    }

    /// <summary>
    /// One version's notes, in the reader's language. An unparseable version falls back to the
    /// list -- a wrong link is worse than a vague one.
    /// </summary>
    public static string NotesUrl(string version, string? language)
        => AppVersion.TryParse(version, out var v) ? ListUrl(language) + v + "/" : ListUrl(language);
}
