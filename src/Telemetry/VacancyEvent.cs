using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using NorriTo.Monitoring;

namespace NorriTo.Telemetry;

/// <summary>
/// One vacancy observation as stored on disk: a sparse JSON line with short keys; <see cref="VacancyEventFormat"/>
/// converts it both ways.
/// </summary>
public sealed record VacancyEvent(
    int V,
    DateTime T,
    string Src,
    string Svc,
    string? Cons,
    string Out,
    string Via,
    string? Run = null,
    double? Age = null);

/// <summary>
/// Conversion between a <see cref="VacancyEvent"/> and its JSON line, with camel-case keys and null values left out,
/// plus the helpers that shape the values stored in it.
/// </summary>
public static class VacancyEventFormat
{
    public const int SchemaVersion = 1;

    private const int MaxConsulateLength = 160;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The line as it goes in the month file, no line separator; <see cref="VacancyEvent.T"/> is converted to UTC.</summary>
    public static string ToJsonLine(VacancyEvent value) => JsonSerializer.Serialize(value with { T = value.T.ToUniversalTime() }, Options);

    /// <summary>Reads one line back; null when it is not valid JSON.</summary>
    public static VacancyEvent? FromJsonLine(string line)
    {
        try
        {
            // Deserialize can still yield null for a literal null line, which callers get as well.
            return JsonSerializer.Deserialize<VacancyEvent>(line, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>One file per UTC month.</summary>
    public static string MonthFileName(DateTime utc) => $"vagas-{utc:yyyy-MM}.jsonl";

    /// <summary>
    /// The consulate from scraped text, whitespace collapsed and capped short, so a changed page cannot write
    /// pages into the file. Null for no value.
    /// </summary>
    public static string? NormalizeConsulate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Splitting on null separators breaks on any whitespace, so tabs and newlines collapse to
        // single spaces.
        var text = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Capped at 160 characters after collapsing, so a 500-character blob stored on disk is cut
        // to its first 160.
        return text.Length > MaxConsulateLength ? text[..MaxConsulateLength] : text;
    }

    /// <summary>The persisted outcome a captured page class converts to.</summary>
    public static string OutcomeName(MonitorPageClass pageClass) => pageClass switch
    {
        MonitorPageClass.Form => "form",
        MonitorPageClass.NoSlots => "noSlots",
        MonitorPageClass.Login => "login",
        MonitorPageClass.Challenge => "challenge",
        _ => "other",
    };
}
