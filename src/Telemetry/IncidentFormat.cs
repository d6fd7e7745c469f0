using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NorriTo.Monitoring;

namespace NorriTo.Telemetry;

/// <summary>Wire format of the local incident journal (serialization and contract validation).</summary>
public static class IncidentFormat
{
    public const int SchemaVersion = 1;

    public const int MaxLogLines = 200;

    public const int MaxLogLineLength = 240;

    public const int MaxStatusKeys = 10;

    public const int MaxErrors = 5;

    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Version tokens are a closed set: everything else comes out as "unknown", never as a raw value.
    private static readonly Regex NonAllowed = new(@"[^0-9A-Za-z.\- ]", RegexOptions.Compiled);

    /// <summary>
    /// Null properties are omitted on write, so an open incident has no "End" key at all.
    /// </summary>
    public static string ToJsonLine(Incident value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Returns null when the line does not satisfy the contract (schema drift - the reader skips it).</summary>
    public static Incident? FromJsonLine(string line)
    {
        try
        {
            var incident = JsonSerializer.Deserialize<Incident>(line, Options);
            // Another schema version, or a body past the declared limits, breaks the contract too.
            return incident is { V: SchemaVersion, Status.Count: <= MaxStatusKeys, Err.Count: <= MaxErrors, Log.Count: <= MaxLogLines }
                   && incident.Log.All(l => l?.Length <= MaxLogLineLength) ? incident : null;
        }
        catch (JsonException)
        {
            // A line that fails to parse yields null instead of throwing, so one corrupt line
            // never aborts a whole read.
            return null;
        }
    }

    /// <summary>
    /// The file name is derived from the UTC month alone, e.g. 2024-03-15 maps to "2024-03.jsonl",
    /// so all incidents of one month share a file.
    /// </summary>
    public static string MonthFileName(DateTime utc) => $"{utc:yyyy-MM}.jsonl";

    /// <summary>
    /// Any enum value without its own arm maps to "stop", so adding a class without an arm here
    /// files it under "stop".
    /// </summary>
    public static string ClassName(IncidentClass cls) => cls switch
    {
        IncidentClass.Congestion => "congestion",
        IncidentClass.Offline => "offline",
        IncidentClass.Login => "login",
        IncidentClass.UnknownPage => "unknown_page",
        IncidentClass.Security => "security",
        IncidentClass.WebView => "webview",
        IncidentClass.Busy => "busy",
        IncidentClass.Limit => "limit",
        IncidentClass.Found => "found",
        _ => "stop",
    };

    /// <summary>Sanitizes an OS/WebView2 version string against the allowed-token contract.</summary>
    public static string SafeVersionText(string? text)
    {
        // Stripping happens before trimming, so a value made only of disallowed characters and
        // spaces still ends up as "unknown".
        var cleaned = NonAllowed.Replace(text ?? "", "").Trim();
        if (cleaned.Length == 0)
        {
            return "unknown";
        }

        // Capped at 40 characters so an oversized version string cannot grow the record.
        return cleaned.Length <= 40 ? cleaned : cleaned[..40];
    }

    /// <summary>Trims and sanitizes an exception type name (never "message").</summary>
    public static string? SafeErrorName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Only ASCII letters, digits, dots and underscores survive, e.g. "System.IO.IOException"
        // is kept whole while generic backticks and brackets are dropped.
        var cleaned = new string(name.Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_').ToArray());
        if (cleaned.Length == 0)
        {
            return null;
        }

        // Capped at 60 characters; an input left with no allowed characters returns null, so no
        // error entry is recorded.
        return cleaned.Length <= 60 ? cleaned : cleaned[..60];
    }
}
