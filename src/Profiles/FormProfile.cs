using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorriTo.Profiles;

// The fields that identify what is being looked at: the serviceDescHidden value, the
// heading candidates found above the form, and the service and consulate chosen from them.
public sealed record PageContext(
    string ServiceDescHidden,
    IReadOnlyList<HeaderCandidate> HeaderCandidates,
    ServiceNameChoice Service,
    ConsulateChoice Consulate)
{
    // At most eight usable candidates are kept, each text cut to a label's length.
    public const int MaxCandidates = 8;
    public const int MaxCandidateText = 160;

    // Build the context from raw candidates, dropping empty ones and cleaning and
    // truncating the text of those that are kept.
    public static PageContext Resolve(string? hiddenValue, IEnumerable<HeaderCandidate> candidates, string listName)
    {
        // Null candidates give an empty list. Filtering comes before Take, so blank entries never
        // use up one of the eight slots; text is cleaned before truncation, so the 160 limit
        // applies to the cleaned text.
        var kept = candidates?
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Text))
            .Select(c => c with { Text = Truncate(NameText.Clean(c.Text) ?? "") })
            .Take(MaxCandidates)
            .ToList() ?? [];
        var hidden = NameText.Clean(hiddenValue);
        // The service is picked from the cleaned hidden value and the list name, while the
        // consulate is picked only from the kept candidates, so a candidate beyond the eighth
        // never affects it.
        return new PageContext(hidden, kept, ServiceNameChoice.Pick(hidden, listName), ConsulateHeader.Pick(kept));
    }

    public static PageContext FromSnapshot(JsonElement root, string listName)
    {
        string? hidden = null;
        var candidates = new List<HeaderCandidate>();
        // A root that is not an object, or one with missing or non-string fields, still resolves
        // with a null hidden value and no candidates instead of throwing.
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("serviceDescHidden", out var h) && h.ValueKind == JsonValueKind.String)
                hidden = h.GetString();
            if (root.TryGetProperty("headerCandidates", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    // Non-object entries and those whose text is absent, not a string or blank are
                    // skipped; tag, id and cls may each be null.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var text = Read(item, "text");
                    if (!string.IsNullOrWhiteSpace(text))
                        candidates.Add(new HeaderCandidate(text!, Read(item, "tag"), Read(item, "id"), Read(item, "cls")));
                }
            }
        }
        return Resolve(hidden, candidates, listName);
    }

    /// <summary>
    /// Anonymous object meant for serialization, so the property names here are the keys that
    /// appear in the output.
    /// </summary>
    public object ToDiagnostic() => new
    {
        headerCandidates = HeaderCandidates.Select(c => new { c.Text, c.Tag, c.Id, c.Class }).ToList(),
        serviceDescHidden = ServiceDescHidden,
        serviceSource     = Service.Source,
        serviceName       = Service.Name,
        consulateRule     = Consulate.Rule,
        consulateName     = Consulate.Name,
    };

    private static string? Read(JsonElement item, string name) =>
        item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// For example, a 200-character text keeps its first 160 characters, then loses any trailing
    /// whitespace, so the result can be shorter than 160.
    /// </summary>
    private static string Truncate(string text) => text.Length <= MaxCandidateText
        ? text
        : text[..MaxCandidateText].TrimEnd();
}

// A single captured value in the form snapshot.
public sealed record FormFieldValue(
    string Key,
    string Name,
    string Type,             // input | select | textarea
    string Value,
    string? SelectedText = null,
    string? SourceId = null);

// One stored profile = one form, identified by service + consulate.
public sealed record FormProfile(
    string ServiceId,
    string ConsulateId,
    DateTime SavedAtUtc,
    List<FormFieldValue> Fields,
    DateTime? FirstSavedUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ServiceName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ConsulateName = null);

// Reference to a stored attachment.
public sealed record AttachmentRef(string ServiceId, string StoredName);

// Result of removing a profile from the store, with the file to delete, if any.
public sealed record ProfileMutation(FormProfile Profile, string? FileToDelete);

// Which files to remove when deleting a profile and how many shared ones are kept.
public sealed record ProfileDeletionPlan(IReadOnlyList<AttachmentRef> FilesToDelete, int SharedKept);
