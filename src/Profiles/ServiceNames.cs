using System;
using System.Text.RegularExpressions;

namespace NorriTo.Profiles;

/// <summary>
/// A human name for a consular service and for a consulate, read from the portal's own
/// markup when it has one. The operator's view only; never the matching key, which
/// stays the code.
/// </summary>
public sealed record ServiceNames(string ServiceName, string ConsulateName);

/// <summary>
/// Header markup carries breaks and indentation, so every name is
/// whitespace-normalised before it is compared or stored: a name is one line.
/// </summary>
public static class NameText
{
    /// <summary>Longest name kept. The rest of a label is prose, not handle.</summary>
    public const int MaxChars = 120;

    /// <summary>Whitespace-normalised and capped; <c>null</c> when nothing is left.</summary>
    public static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Every run of whitespace, line breaks included, becomes a single space.
        var singleLine = Regex.Replace(value.Trim(), @"\s+", " ");
        // Cutting at 120 characters can end on a space, so it is trimmed again. The result may
        // then be shorter than 120.
        return singleLine.Length <= MaxChars ? singleLine : singleLine[..MaxChars].TrimEnd();
    }
}
