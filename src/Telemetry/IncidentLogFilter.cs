using System.Text.RegularExpressions;

namespace NorriTo.Telemetry;

/// <summary>Trust boundary of the incident journal: the log excerpt must never carry secrets/PII.</summary>
public static class IncidentLogFilter
{
    private static readonly Regex Url = new(@"https?://[^\s""'<>|]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Defense in depth: even without a URL some line kinds must never leave the log.
    private static readonly Regex Forbidden = new(
        @"cookie|token|password|senha|authorization|bearer|\botp\b|code_verifier|code_challenge|\brun=|\bcampo=|anexo|perfil|profile|login salvo|callback_\d|credencia",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Long hex values (runs, group ids) - a coarse generic rule against spotting secrets that are not URLs.
    private static readonly Regex LongHex = new(@"[0-9a-fA-F]{24,}", RegexOptions.Compiled);

    /// <summary>Keeps the DIAGNOSTICS tail, filters it line by line and trims to the MaxLogLines window.</summary>
    public static List<string> Clean(IEnumerable<string> lines, int max = IncidentFormat.MaxLogLines)
    {
        var kept = new List<string>();
        foreach (var raw in lines)
        {
            var clean = CleanLine(raw);
            if (clean is not null)
            {
                kept.Add(clean);
            }
        }

        // The newest lines are kept: with 250 clean lines and max 200, lines 51 to 250 remain.
        return kept.Count <= max ? kept : kept.GetRange(kept.Count - max, max);
    }

    /// <summary>A clean line, or null when the line must be suppressed.</summary>
    public static string? CleanLine(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // e-mail '@' (PII): dropping the whole line protects identification case numbers too.
        if (raw.Contains('@') || Forbidden.IsMatch(raw))
        {
            return null;
        }

        // Only the query and fragment are removed from each URL; scheme, host and path stay
        // readable.
        var redacted = Url.Replace(raw, match => StripQuery(match.Value));
        // This check runs after query stripping, so a long hex value that sat only in a query no
        // longer drops the line.
        if (LongHex.IsMatch(redacted))
        {
            return null;
        }

        // Embedded line breaks become spaces so one entry can never span two journal lines.
        redacted = redacted.Replace("\r", " ").Replace("\n", " ").Trim();
        return redacted.Length <= IncidentFormat.MaxLogLineLength ? redacted : redacted[..IncidentFormat.MaxLogLineLength];
    }

    private static string StripQuery(string url)
    {
        var cut = url.IndexOfAny(['?', '#']);
        return cut >= 0 ? url[..cut] : url;
    }
}
