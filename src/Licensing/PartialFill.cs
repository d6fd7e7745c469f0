using System.Text.RegularExpressions;

namespace NorriTo.Licensing;

/// <summary>
/// Which form fields a run may fill, depending on the plan.
/// </summary>
public static class PartialFill
{
    /// <summary>
    /// Matched case-insensitively, and only together with type "select-one".
    /// </summary>
    public const string BookingTypeKey = "typeofbookingddl";

    /// <summary>Field types a free run is allowed to type into.</summary>
    private static readonly HashSet<string> TypedTextTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "text", "textarea", "email", "tel", "number", "search", "url", "date",
    };

    /// <summary>
    /// Names the site generates dynamically; such fields are never treated as typed text.
    /// </summary>
    private static readonly Regex DynamicKey =
        new(@"^(ddls_|ddlsAcc_|TypeOfRelationDDL)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Whether the field is the booking-type dropdown.</summary>
    public static bool IsBookingType(string type, string key)
        => string.Equals(key, BookingTypeKey, StringComparison.OrdinalIgnoreCase)
           && string.Equals(type, "select-one", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the field is plain typed text (not a dropdown, not a file).</summary>
    public static bool IsTypedText(string type, string key, string selectedText, string sourceId)
    {
        // The type is lowercased before lookup, so "TEXT" counts; a null or empty type never
        // counts as typed text.
        if (string.IsNullOrEmpty(type) || !TypedTextTypes.Contains(type.ToLowerInvariant()))
            return false;
        // A chosen option or a linked source means the field is not typed text.
        if (!string.IsNullOrEmpty(selectedText) || !string.IsNullOrEmpty(sourceId))
            return false;
        // The prefix match ignores case, so "DDLS_city" is also treated as dynamic.
        if (!string.IsNullOrEmpty(key) && DynamicKey.IsMatch(key))
            return false;
        return true;
    }

    /// <summary>
    /// Files are never filled; the booking type always is; everything else only in full mode or when it is typed text.
    /// </summary>
    public static bool ShouldFill(FormFillMode mode, string type, string key, string selectedText, string sourceId)
    {
        // The file check comes first, so no mode can enable file fields, not even full mode.
        if (string.Equals(type, "file", StringComparison.OrdinalIgnoreCase))
            return false;

        // The booking type is filled in every mode, including free runs.
        if (IsBookingType(type, key)) return true;
        return mode == FormFillMode.Full || IsTypedText(type, key, selectedText, sourceId);
    }
}
