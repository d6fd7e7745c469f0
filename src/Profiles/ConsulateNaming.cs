using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorriTo.Profiles;

/// <summary>
/// One header-ish text pulled off the page, with where it came from. A candidate whose
/// <paramref name="Class"/> is <c>"exact"</c> names the consulate outright.
/// </summary>
public sealed record HeaderCandidate(string Text, string Tag = null, string Id = null, string Class = null);

/// <summary>
/// The name the service page's own select shows for a service option, used in
/// preference to the registry's code, and where it came from. A hidden value wins over
/// the list's text; with neither, <c>Name</c> is null and the code stands.
/// </summary>
public sealed record ServiceNameChoice(string Name, string Source)
{
    public static ServiceNameChoice Pick(string hiddenValue, string listName)
    {
        var hidden = NameText.Clean(hiddenValue);
        // A hidden value that is only whitespace counts as absent, so the list name is used
        // instead.
        if (hidden is not null) return new ServiceNameChoice(hidden, Source: "hidden");
        var list = NameText.Clean(listName);
        if (list is not null) return new ServiceNameChoice(list, Source: "list");
        return new ServiceNameChoice(null, Source: "code");
    }
}

/// <summary>
/// What the consulate check found, and by which rule — so a wrong guess is traceable
/// instead of silently absent.
/// </summary>
public sealed record ConsulateChoice(string Name, string Rule);

/// <summary>
/// The name the consulate page gives ITSELF, instead of presenting the registry code
/// as the operator's place.
/// </summary>
public static class ConsulateHeader
{
    // Recorded WITH a consulate's display name, so it stays readable how the name
    // arrived.
    public const string RuleShortestMatch = "header-shortest-match";
    public const string RuleNone = "none";
    public const string RuleExactFigcaption = "header-avatar-figcaption";

    /// <summary>
    /// Shorter than this and it is navigation or chrome, not a name.
    /// </summary>
    public const int MinChars = 8;

    /// <summary>
    /// Longer than this and it is prose, not a title — the same role
    /// <see cref="NameText.MaxChars"/> plays for names in general.
    /// </summary>
    public const int MaxCandidateChars = 100;

    /// <summary>
    /// More words is a phrase, not a title.
    /// </summary>
    public const int MaxWords = 12;

    /// <summary>
    /// The name the consulate's own page gives it, or null.
    ///
    /// A candidate marked exact wins outright. Otherwise the shortest header text that
    /// names a consular office wins, once leading navigation labels are stripped.
    /// </summary>
    public static ConsulateChoice Pick(IEnumerable<HeaderCandidate> candidates)
    {
        string shortest = null;
        var all = (candidates ?? []).ToList();

        // Only the first candidate marked exact is considered. If its text is shorter than 6
        // characters, the general search runs over all candidates, the exact one included.
        var exact = all.FirstOrDefault(c => c?.Class == "exact");
        if (exact is not null)
        {
            var exactText = NameText.Clean(exact.Text);
            // This floor is 6, below MinChars, because an exact-marked name skips the length, word
            // and keyword filters.
            if (exactText is not null && exactText.Length >= 6)
            {
                return new ConsulateChoice(DisplayCase(exactText), RuleExactFigcaption);
            }
        }

        foreach (var c in all)
        {
            var text = NameText.Clean(c?.Text);
            if (text is null) continue;

            // "Home - Consolato …": navigation crumbs ahead of the name are dropped.
            for (var i = 0; i < 3; i++)
            {
                var stripped = NavigationPrefix.Replace(text, string.Empty);
                if (stripped == text) break;
                text = stripped;
            }
            // Trimming separators after stripping keeps leftover dashes or dots from counting
            // toward the length and word limits.
            text = text.Trim(' ', '-', '–', '—', '|', ':', '·', '»', '›', '>', '/', '.');

            if (text.Length < MinChars || text.Length > MaxCandidateChars) continue;
            // At least two words and no more than a title holds: a bare navigation or
            // brand label is a single word, and a sentence is not a name.
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // Words are counted after cleaning, so each run of whitespace is one separator.
            if (words < 2 || words > MaxWords) continue;

            if (!Keywords.IsMatch(text)) continue;
            // Strict less-than: at equal length the FIRST candidate found wins, and
            // candidates arrive in document order.
            if (shortest == null || text.Length < shortest.Length) shortest = text;
        }

        if (shortest is not null)
        {
            return new ConsulateChoice(DisplayCase(shortest), RuleShortestMatch);
        }

        return new ConsulateChoice(null, RuleNone);
    }

    /// <summary>
    /// Title-cases an ALL-CAPS header. Deliberately confined to all-caps input: a
    /// mixed-case name is the page's own spelling and is returned untouched.
    /// </summary>
    public static string DisplayCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var letters = text.Where(char.IsLetter).ToArray();
        // Any lowercase letter at all, or no letters, leaves the text untouched. Only fully
        // upper-case text is re-cased.
        if (letters.Length == 0 || letters.Any(char.IsLower))
        {
            return text;
        }

        var words = text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];

            // "FRANCE'S" → "France's": capitalise the letter FOLLOWING an apostrophe.
            var apostrophe = word.IndexOfAny(new[] { '\'', '’' });
            // An apostrophe at the first or last position does not trigger the special case. The
            // word then goes through ordinary capitalisation.
            if (apostrophe > 0 && apostrophe < word.Length - 1)
            {
                words[i] = word[..(apostrophe + 1)] + Capitalize(word[(apostrophe + 1)..]);
                continue;
            }

            var bare = word.Trim(',', ';', '.', '(', ')');
            // Punctuation is stripped only for the lookup, so "DE," stays "de," in the middle and
            // the comma is kept.
            words[i] = i > 0 && SmallWords.Contains(bare) ? word : Capitalize(word);
        }

        return string.Join(' ', words);
    }

    /// <summary>
    /// Upper-cases the FIRST letter, leaving everything else untouched: "bio-fin"
    /// becomes "Bio-fin", not "Bio-Fin".
    /// </summary>
    private static string Capitalize(string word)
    {
        for (var i = 0; i < word.Length; i++)
        {
            if (!char.IsLetter(word[i]))
            {
                continue;
            }

            // Leading non-letters are skipped: "(italia" becomes "(Italia".
            return word[..i] + char.ToUpperInvariant(word[i]) + word[(i + 1)..];
        }

        return word;
    }

    private static readonly Regex Keywords = new(
        "consolato|ambasciata|consulado|consulate|embaixada|embajada|vice.?consolato|ufficio consolare|consulat",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex NavigationPrefix = new(
        @"^\s*(?:home|inicio|início|accueil|prenot@?mi|prenotami|menu|ita|eng|por|esp)\s*[-–—|:·»›>/]+\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Small connective words a title-case run keeps lowercase in the MIDDLE of a name
    /// ("Consulado General de Italia en Brasil") while still capitalising a small word
    /// that opens the run.
    /// </summary>
    private static readonly HashSet<string> SmallWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "e", "y", "i", "o", "u",
        "di", "del", "della", "dei", "delle", "da", "de", "do", "dos", "das", "du", "des",
        "la", "le", "les", "el", "los", "las", "il", "lo", "of", "the", "and",
        "en", "em", "in", "al", "alla", "con"
    };
}
