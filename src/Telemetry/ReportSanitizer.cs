using System.Text.RegularExpressions;

namespace NorriTo.Telemetry;

public sealed record SanitizeResult(string Text, int Masked);

// First line of every text that leaves the machine. Rules are deliberately explicit.
// IPv4 masking always runs.
public sealed class ReportSanitizer
{
    public const string Redacted = "[removido]";
    public const int Version = 1;

    /// <summary>
    /// Every pattern has a 2-second match timeout. A timeout anywhere replaces the whole text
    /// instead of shipping a half-sanitized text.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    static readonly Regex HeaderLine = new(@"^([ \t]*(?:set-cookie|cookie|authorization|proxy-authorization)[ \t]*:).*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout);

    static readonly Regex Secret = new(
        @"(?<key>\b(?:password|passwd|pwd|senha|contrase[nñ]a|mot[ _-]?de[ _-]?passe|token|secret|segredo|cookie|authorization|otp|api[_-]?key|access[_-]?key|captcha[_-]?token|session[_-]?id)\b[""']?[ \t]*[:=][ \t]*[""']?)(?<value>[^\s""',;&]+)",
        Opts | RegexOptions.IgnoreCase, Timeout);

    static readonly Regex Bearer = new(@"\b(Bearer)[ \t]+[A-Za-z0-9._~+/=\-]{6,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout);

    static readonly Regex Url = new(@"\bhttps?://[^\s""'<>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout);

    static readonly Regex Jwt = new(@"\beyJ[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]{5,}(?:\.[A-Za-z0-9_\-]*)?", Opts, Timeout);

    static readonly Regex Email = new(@"[\w.%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", Opts, Timeout);

    // Windows user directory: only the account-name segment, anchored on the separator that
    // follows it, so the separator stays out of the match.
    static readonly Regex WinUserDir = new(@"([A-Za-z]:[\\/]Users[\\/])(?!\[user\])[^\\/\r\n""'<>|:*?]+(?=[\\/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout);
    static readonly Regex WinUserTail = new(@"([A-Za-z]:[\\/]Users[\\/])(?!\[user\])[^\\/\s""'<>|:*?]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout);
    static readonly Regex UnixUserDir = new(@"(/(?:Users|home)/)(?!\[user\])[^/\s""']+", Opts, Timeout);

    static readonly Regex Hex = new(@"\b[0-9A-Fa-f]{24,}\b", Opts, Timeout);
    // Contains at least one digit and one letter so an ordinary long word never matches.
    static readonly Regex LongToken = new(@"\b(?=[A-Za-z0-9+_=]*\d)(?=[A-Za-z0-9+_=]*[A-Za-z])[A-Za-z0-9+_=]{32,}\b", Opts, Timeout);

    static readonly Regex Cpf = new(@"\b\d{3}\.?\d{3}\.?\d{3}-?\d{2}\b", Opts, Timeout);
    static readonly Regex CodiceFiscale = new(@"\b[A-Za-z]{6}\d{2}[A-Za-z]\d{2}[A-Za-z]\d{3}[A-Za-z]\b", Opts, Timeout);
    static readonly Regex PassportLike = new(@"\b[A-Za-z]{1,2}\d{6,9}\b", Opts, Timeout);
    // 9 or more bare digits that are not part of a dotted run.
    static readonly Regex LongNumber = new(@"(?<![\d.])\+?\d{9,}(?!\d)", Opts, Timeout);
    static readonly Regex Phone = new(@"(?<![\d.:])\+?\d{2,3}[ .\-]\d{3,4}[ .\-]\d{3,4}(?:[ .\-]\d{2,4})?(?![\d])", Opts, Timeout);
    static readonly Regex Ipv4 = new(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b", Opts, Timeout);

    static readonly Regex Control = new(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", Opts, Timeout);

    readonly List<(Regex Pattern, string Marker)> literals = new();

    /// <summary>Literal personal values (such as account names) to mask. Matching is
    /// case-insensitive: a differently-cased copy of the literal appearing in a log must still
    /// be removed.</summary>
    public ReportSanitizer(IEnumerable<string>? personalLiterals = null)
    {
        foreach (var raw in personalLiterals ?? Array.Empty<string>())
        {
            var literal = raw?.Trim();
            // Literals shorter than 3 characters after trimming are ignored, so very short values
            // never mask text.
            if (string.IsNullOrEmpty(literal) || literal.Length < 3) continue;

            // Lookarounds, not \b: a literal may begin or end in punctuation, where \b is silent.
            literals.Add((new Regex($"(?<![A-Za-z0-9]){Regex.Escape(literal)}(?![A-Za-z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, Timeout), "[user]"));
        }
    }

    /// <summary>The current account name and machine name.</summary>
    public static ReportSanitizer ForCurrentUser() => new(new[]
    {
        Environment.UserName, Environment.MachineName,
    });

    public SanitizeResult Sanitize(string text)
    {
        // Null or empty input returns an empty text with zero masks.
        if (string.IsNullOrEmpty(text)) return new SanitizeResult(string.Empty, 0);
        try { return SanitizeCore(text); }
        catch (RegexMatchTimeoutException) { return new SanitizeResult("[trecho omitido: não foi possível sanear]", 1); }
    }

    SanitizeResult SanitizeCore(string input)
    {
        var count = 0;
        var text = input;

        string Apply(string source, Regex pattern, MatchEvaluator evaluator) =>
            pattern.Replace(source, m =>
            {
                var replacement = evaluator(m);
                // Only real changes are counted. A URL with no query, or an IPv4 match with a part
                // above 255, comes back unchanged and adds nothing.
                if (!string.Equals(replacement, m.Value, StringComparison.Ordinal)) count++;
                return replacement;
            });

        // Control characters become spaces, except tab, LF and CR, so multiline anchors and line
        // splitting still work.
        text = Control.Replace(text, " ");

        // Header lines go first so that the whole value is cleared. Secret, which also knows
        // "cookie", would only stop at the first separator.
        text = Apply(text, HeaderLine, m => $"{m.Groups[1].Value} {Redacted}");
        text = Apply(text, Bearer, m => $"{m.Groups[1].Value} {Redacted}");
        // The key and its separator are kept, so the output still shows which field was present.
        text = Apply(text, Secret, m => $"{m.Groups["key"].Value}{Redacted}");
        // Runs before Email and the token rules so that query values are removed whole rather than
        // piece by piece.
        text = Apply(text, Url, m => StripUrl(m.Value));
        text = Apply(text, Jwt, _ => "[token]");
        text = Apply(text, Email, _ => "[email]");
        // The segment-before-separator form runs first, then WinUserTail handles a path that ends
        // at the name. The (?!\[user\]) lookahead stops either one from re-masking.
        text = Apply(text, WinUserDir, m => m.Groups[1].Value + "[user]");
        text = Apply(text, WinUserTail, m => m.Groups[1].Value + "[user]");
        text = Apply(text, UnixUserDir, m => m.Groups[1].Value + "[user]");
        // Literals run after the path rules, so a name inside a user folder is already "[user]".
        foreach (var (pattern, marker) in literals)
            text = Apply(text, pattern, _ => marker);

        // Hex and LongToken run after Jwt and Email so those keep their more specific markers.
        text = Apply(text, Hex, _ => "[hex]");
        text = Apply(text, LongToken, _ => "[token]");

        // CodiceFiscale and Cpf run before PassportLike and LongNumber. An unformatted 11-digit
        // CPF is therefore tagged [doc], not [num].
        text = Apply(text, CodiceFiscale, _ => "[doc]");
        text = Apply(text, Cpf, _ => "[doc]");
        text = Apply(text, PassportLike, _ => "[doc]");
        text = Apply(text, LongNumber, _ => "[num]");
        // IPv4 runs before Phone, whose dotted form would otherwise take an address apart.
        // LongNumber skips dotted runs, so addresses reach this step intact.
        text = Apply(text, Ipv4, MaskIpv4);
        text = Apply(text, Phone, _ => "[num]");

        return new SanitizeResult(text, count);
    }

    /// <summary>Query string and fragment only: the host and path still diagnose a host change.</summary>
    static string StripUrl(string url)
    {
        var cut = url.IndexOfAny(new[] { '?', '#' });
        return cut < 0 ? url : url[..cut];
    }

    static string MaskIpv4(Match m)
    {
        for (var i = 1; i <= 4; i++)
            if (!int.TryParse(m.Groups[i].Value, out var n) || n > 255) return m.Value;
        return "[ip]";
    }

    /// <summary>Leak gate: heuristics over already-sanitized text. Runs over already-redacted
    /// text, so a marker such as [email] never trips the email heuristic.</summary>
    public static IReadOnlyList<string> FindLeaks(string? text)
    {
        var findings = new List<string>();
        if (string.IsNullOrEmpty(text)) return findings;

        // These checks reuse the sanitizer's own patterns. Anything they still find was missed by
        // SanitizeCore.
        if (Email.IsMatch(text)) findings.Add("email");
        if (Cpf.IsMatch(text) || CodiceFiscale.IsMatch(text)) findings.Add("documento");
        if (LongNumber.IsMatch(text) || Phone.IsMatch(text)) findings.Add("numero-longo");
        if (Jwt.IsMatch(text) || Hex.IsMatch(text) || LongToken.IsMatch(text)) findings.Add("token");
        // Same path shape as WinUserDir, without the trailing-name requirement, so a path ending
        // at the account name is flagged too.
        if (Regex.IsMatch(text, @"[A-Za-z]:[\\/]Users[\\/](?!\[user\])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout))
            findings.Add("pasta-usuario");
        // A secret whose value is exactly the Redacted marker passes. Every other value adds a
        // finding, one per match.
        foreach (Match m in Secret.Matches(text))
            if (m.Groups["value"].Value != Redacted) findings.Add("segredo");
        foreach (Match m in Url.Matches(text))
            if (m.Value.IndexOfAny(new[] { '?', '#' }) >= 0) findings.Add("url-com-consulta");
        return findings;
    }
}
