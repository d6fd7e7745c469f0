/*
 * Builds a report envelope from the user's draft, the collected inputs and an already built
 * package. Free-text draft fields are cut to length limits, then sanitized. The app version and OS
 * string are normalized, and the device id is shortened and lowercased. Refund details pass
 * through only for the refund category.
 */
using System.Text.RegularExpressions;

namespace NorriTo.Telemetry;

public sealed record ReportDraft(
    string Category, string What, string Expected, string When,
    IReadOnlySet<string> Sections, RefundRequestInfo? Refund = null);

public sealed record ReportTextFile(string Section, string Name, string Content);

public sealed record ReportInputs(
    string AppVersion, string Os, string Language, string Plan,
    IReadOnlyList<ReportTextFile> Files, byte[] Screenshot);

public sealed record ReportItem(
    string Section, string Name, long Bytes, int Masked,
    bool Truncated, string Text);

public sealed record ReportPackage(
    byte[] Zip, string Sha256, IReadOnlyList<ReportItem> Items,
    int TotalMasked, bool Trimmed, IReadOnlyList<string> Sections);

public static class ReportEnvelopeFactory
{
    public static ReportEnvelope Create(
        ReportDraft draft, ReportInputs inputs, ReportPackage package,
        ReportSanitizer sanitizer, string clientId, string? device)
    {
        // Limits first, then sanitizes, so the sanitizer sees at most max characters; only its
        // Text is kept.
        string Line(string text, int max) =>
            sanitizer.Sanitize(ReportPackageBuilder.Limit(text, max)).Text;
        return new ReportEnvelope(
            clientId,
            draft.Category,
            Line(draft.What, ReportPackageBuilder.MaxWhat),
            Line(draft.Expected, ReportPackageBuilder.MaxExpected),
            Line(draft.When, ReportPackageBuilder.MaxWhen),
            NormalizeApp(inputs.AppVersion),
            NormalizeOs(inputs.Os),
            inputs.Language,
            inputs.Plan,
            package.Sections.ToArray(),
            string.IsNullOrEmpty(device) ? null :
                (device.Length > 32 ? device[..32] : device).ToLowerInvariant(),
            package.Zip,
            package.Sha256,
            draft.Category == ReportCategories.Refund ? draft.Refund : null);
    }

    public static string NormalizeOs(string? os)
    {
        // Other characters become spaces, so "Win_11 (x64)" becomes "Win 11  x64 ", then collapses
        // to "Win 11 x64".
        var safe = new string((os ?? string.Empty)
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-' || c == ' '
                ? c : ' ').ToArray());
        var collapsed = Regex.Replace(safe, " {2,}", " ").Trim();
        // TrimEnd drops a space left at the cut.
        if (collapsed.Length > 40) collapsed = collapsed[..40].TrimEnd();
        return collapsed.Length == 0 ? "unknown" : collapsed;
    }

    public static string NormalizeApp(string? version) =>
        Regex.IsMatch(version ?? string.Empty, @"^\d+\.\d+\.\d+(\.\d+)?$")
            ? version! : "0.0.0";
}
