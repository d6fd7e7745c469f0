/*
 * Shapes values before they go into logs. URLs lose their query and fragment, long text is
 * truncated, payloads are collapsed to a single line and capped, and status arguments of listed
 * keys are replaced by a placeholder.
 */
using System.Text.Json;
using NorriTo.Portal;

namespace NorriTo.Services;

public static class LogSanitizer
{
    private static readonly HashSet<string> PersonalStatusKeys = new(StringComparer.Ordinal)
    {
        "status.attachmentCaptured"
    };

    public static string Value(object? value)
    {
        if (value == null) return "<null>";
        if (value is Uri uri) return Url(uri.ToString());
        var text = value.ToString() ?? string.Empty;
        // Text that parses as an absolute http or https URL is stripped like a Uri; anything else
        // is cut at 500 characters.
        if (Uri.TryCreate(text, UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https")
            return Url(text);
        return text.Length <= 500 ? text : text[..500] + "...";
    }

    public static string Payload(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return "<empty>";
        // Line breaks become spaces, so a payload takes one line of the log.
        var single = payload.Replace("\r", " ").Replace("\n", " ");
        return single.Length <= 20000 ? single : single[..20000] + "...<truncated>";
    }

    public static string StatusArguments(string key, object?[] arguments)
        => PersonalStatusKeys.Contains(key) && arguments.Length > 0
            ? "<omitidos>"
            : string.Join(" | ", arguments.Select(Value));

    public static string Url(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "<empty>";
        // Non-absolute text goes to Value, which cannot route it back here, because it also needs
        // an absolute URI.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return Value(url);
        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        return builder.Uri.AbsoluteUri.TrimEnd('?');
    }
}
