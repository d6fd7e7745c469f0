using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NorriTo.Profiles;

/// <summary>
/// Turns a field's snapshot <c>Label</c> into readable text.
/// </summary>
public static class FieldLabels
{
    /// <summary>
    /// - Null/whitespace-only label: returned as <c>null</c>.
    /// - Otherwise: the label's visible text, trimmed, with any trailing asterisks
    ///   removed; <c>null</c> when nothing is left. No other normalization (case,
    ///   inner spacing, punctuation), and a "*" inside the text is left untouched.
    /// </summary>
    public static string Readable(string snapshotLabel)
    {
        // Asterisks are stripped only after the first trim, so "Name * " becomes "Name". The
        // second trim drops space left before them: "Name *" becomes "Name".
        var text = (snapshotLabel ?? string.Empty).Trim().TrimEnd('*').Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Every field's <c>label</c> by its <c>key</c>, read back off a persisted
    /// snapshot. Tolerant by design: a damaged snapshot yields an empty dictionary,
    /// so the caller falls back to the raw label.
    /// </summary>
    public static Dictionary<string, string> ParseSnapshot(string json)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return labels;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is valid JSON but not an object, or lacks a "fields" array, yields an
            // empty dictionary, just like unparseable input.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("fields", out var fields)
                || fields.ValueKind != JsonValueKind.Array)
            {
                return labels;
            }

            foreach (var field in fields.EnumerateArray())
            {
                if (field.ValueKind != JsonValueKind.Object) continue;
                var key = field.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
                    ? k.GetString()
                    : null;
                var label = field.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                    ? l.GetString()
                    : null;
                // Entries that are not objects, or have a missing, non-string or blank key or label,
                // are skipped. On a duplicate key the later entry overwrites the earlier one.
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(label))
                {
                    labels[key] = label.Trim();
                }
            }
        }
        catch (JsonException)
        {
            // Tolerant by design: an unreadable snapshot degrades to raw labels.
        }

        return labels;
    }
}
