using System.Globalization;
using System.Text.RegularExpressions;

namespace NorriTo.Help;

/// <summary>One block of a topic body, after parsing.</summary>
public enum HelpBlockKind
{
    /// <summary>A plain paragraph; may carry <c>**bold**</c> runs.</summary>
    Paragraph = 1,
    /// <summary>A lead-in heading.</summary>
    Subhead = 0,
    /// <summary>A bulleted point.</summary>
    Bullet = 2,
    /// <summary>A numbered step.</summary>
    Step = 3,
    /// <summary>A highlighted note line.</summary>
    Note = 4,
    /// <summary>A screenshot slot; the text is the slug, resolved against the topic's captions.</summary>
    Shot = 5,
}

/// <summary>A parsed body block.</summary>
public sealed record HelpBlock(HelpBlockKind Kind, string Text, int Number = 0);

/// <summary>A run of inline text; <c>Bold</c> is the only styling the bodies use.</summary>
public sealed record HelpRun(string Text, bool Bold);

/// <summary>
/// Parses a help topic body, which is plain text carrying a small markup:
/// <list type="bullet">
/// <item><c>## </c> subhead</item>
/// <item><c>- </c> bullet</item>
/// <item><c>! </c> note</item>
/// <item><c>1. </c> numbered step</item>
/// <item><c>**..**</c> inline bold</item>
/// <item><c>@shot:slug</c> a screenshot slot, drawn between the paragraphs</item>
/// </list>
/// Blank lines are ignored, so a body may be flowed however reads best in the resource file.
/// </summary>
public static class HelpText
{
    /// <summary>
    /// Only one- or two-digit (ASCII) step numbers count, so "100. x" becomes a paragraph. The
    /// number is kept as written, not renumbered.
    /// </summary>
    private static readonly Regex StepPrefix = new(@"^([0-9]{1,2})\.\s+(.*)$", RegexOptions.Compiled);

    private const string ShotPrefix = "@shot:";

    public static IReadOnlyList<HelpBlock> ParseBody(string? body)
    {
        List<HelpBlock> blocks = [];
        if (string.IsNullOrWhiteSpace(body)) return blocks;

        // Normalising CRLF first means a Windows-edited resource file parses the same as LF text.
        foreach (string raw in body.Replace("\r\n", "\n").Split('\n'))
        {
            // Trimming first lets the markup be indented. It also means "##" alone, with nothing
            // after it, is a paragraph, because the trailing space is gone.
            string line = raw.Trim();
            if (line.Length == 0) continue;

            // The shot prefix is tested first, so an @shot: line is never read as a paragraph or a
            // step.
            if (line.StartsWith(ShotPrefix, StringComparison.Ordinal))
            {
                // An empty slug, from "@shot:" with nothing after it, still yields a Shot block
                // with empty text.
                blocks.Add(new HelpBlock(HelpBlockKind.Shot, line[ShotPrefix.Length..].Trim()));
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                blocks.Add(new HelpBlock(HelpBlockKind.Subhead, line[3..].Trim()));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                blocks.Add(new HelpBlock(HelpBlockKind.Bullet, line[2..].Trim()));
            }
            else if (line.StartsWith("! ", StringComparison.Ordinal))
            {
                blocks.Add(new HelpBlock(HelpBlockKind.Note, line[2..].Trim()));
            }
            else if (StepPrefix.Match(line) is { Success: true } step)
            {
                blocks.Add(new HelpBlock(
                    HelpBlockKind.Step,
                    step.Groups[2].Value.Trim(),
                    int.Parse(step.Groups[1].Value, CultureInfo.InvariantCulture)));
            }
            else
            {
                blocks.Add(new HelpBlock(HelpBlockKind.Paragraph, line));
            }
        }
        return blocks;
    }

    /// <summary>
    /// Splits inline text on <c>**</c>; an unpaired <c>**</c> is folded back into the surrounding
    /// text rather than producing a dangling bold run.
    /// </summary>
    public static IReadOnlyList<HelpRun> ParseInline(string? text)
    {
        List<HelpRun> runs = [];
        if (string.IsNullOrEmpty(text)) return runs;

        string[] parts = text.Split("**");
        // An odd number of "**" gives an even part count. For example, "a **b" splits into ["a ",
        // "b"], which merges into the single plain run "a **b".
        if (parts.Length % 2 == 0)
        {
            // Unbalanced bold: keep the raw text, so no weight appears that nobody wrote.
            parts = [.. parts[..^2], parts[^2] + "**" + parts[^1]];
        }
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty parts are skipped but i still advances, so the bold parity holds. For example,
            // "**b**" gives ["", "b", ""] and b stays bold.
            if (parts[i].Length == 0) continue;
            runs.Add(new HelpRun(parts[i], Bold: i % 2 == 1));
        }
        return runs;
    }

    /// <summary>The body with markup stripped.</summary>
    public static string PlainText(string? body) =>
        string.Join(' ', ParseBody(body)
            .Where(block => block.Kind != HelpBlockKind.Shot)
            .Select(block => string.Concat(ParseInline(block.Text).Select(run => run.Text))));

    /// <summary>The screenshot slots a body asks for, in reading order.</summary>
    public static IReadOnlyList<string> ShotSlugs(string? body) =>
        [.. ParseBody(body).Where(block => block.Kind == HelpBlockKind.Shot).Select(block => block.Text)];
}
