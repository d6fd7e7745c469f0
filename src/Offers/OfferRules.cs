using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorriTo.Licensing;

namespace NorriTo.Offers;

/// A validated, renderable offer document (already filtered: unknown languages dropped, empty
/// messages dropped). <see cref="OfferRules.Resolve"/> turns it into what this machine shows.
public sealed record OfferDocument(
    string Id,
    bool Enabled,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    OfferAction Action,
    string Url,
    IReadOnlyDictionary<string, OfferMessage> Messages);

/// The single message this machine will actually display.
public sealed record OfferToShow(string Id, OfferAction Action, string Url, OfferMessage? Message);

/// Pure rules for contract v1 — parsing, validation, audience, locale, window. No I/O, so it is
/// fully testable. The on-disk/network layer is <see cref="OfferService"/>.
public static class OfferRules
{
    public const int SchemaVersion = 1;
    public const int MaxBytes = 16 * 1024;
    public const string AllowedHost = "norrito.com";
    public const string FallbackLanguage = "pt-BR";
    public const string Audience = "free";

    public const int MaxTitle = 80;
    public const int MaxBody = 400;
    public const int MaxCta = 40;
    public const int MaxDismiss = 30;

    private static readonly Regex IdPattern = new(@"^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Markup = new(@"<[^>]*>?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// Every locale contract v1 knows about. An unknown language key is ignored rather than
    /// failing the whole offer.
    private static readonly string[] Languages = ["pt-BR", "en-US", "es-ES", "es-AR", "fr-FR", "it-IT"];

    /// Parses a contract v1 document. Returns null when the document must be rejected entirely
    /// (bad schema, unknown audience/action, off-host URL, or a corrupt window); a per-language
    /// problem only drops that language.
    public static OfferDocument? Parse(string json)
    {
        // Size is capped in UTF-8 bytes, not chars, so it matches the byte cap FetchAsync enforces
        // on the wire; MaxBytes is 16384, so a 16385-byte document is rejected.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaxBytes) return null;

        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 8,
                AllowTrailingCommas = true
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Only an integral schema of exactly 1 passes; 1.5 fails TryGetInt32 and a string "1"
            // fails the kind check.
            if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out var schemaVersion) || schemaVersion != SchemaVersion)
                return null;

            // Only a literal JSON true enables the offer; "true", 1 or an absent key all leave it
            // disabled.
            bool enabled = root.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;

            string? id = Str(root, "id");
            if (id is null || !IdPattern.IsMatch(id)) return null;

            if (!string.Equals(Str(root, "audience"), Audience, StringComparison.Ordinal)) return null;

            if (!TryDate(root, "startsAt", out var startsAt) || !TryDate(root, "endsAt", out var endsAt)) return null;
            // An equal start and end is rejected too, since that window could never be active.
            if (startsAt.HasValue && endsAt.HasValue && endsAt <= startsAt) return null;

            if (!root.TryGetProperty("cta", out var cta) || cta.ValueKind != JsonValueKind.Object) return null;
            string? url = null;
            OfferAction action;
            switch (Str(cta, "action"))
            {
                case "license":
                    action = OfferAction.License;
                    break;
                case "url":
                    action = OfferAction.Url;
                    url = Str(cta, "url");
                    // A url action must carry an allowed link; a license action ignores any url
                    // field and keeps Url null.
                    if (!IsAllowedUrl(url)) return null;
                    break;
                default:
                    return null;
            }

            // Case-insensitive keys let a host language such as "en-us" still match "en-US" in
            // PickMessage.
            var messages = new Dictionary<string, OfferMessage>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Object)
            {
                // Iterating the known list, not the document, is what drops unknown language keys
                // without failing the offer.
                foreach (var lang in Languages)
                {
                    if (!msgs.TryGetProperty(lang, out var entry) || entry.ValueKind != JsonValueKind.Object) continue;

                    string title = Clean(Str(entry, "title"), MaxTitle);
                    string body = Clean(Str(entry, "body"), MaxBody);
                    string botao = Clean(Str(entry, "cta"), MaxCta);
                    string dismiss = Clean(Str(entry, "dismiss"), MaxDismiss);

                    // Title, body and button text are required per language; a missing or blank
                    // one drops only that language. Dismiss is optional.
                    if (title.Length == 0 || body.Length == 0 || botao.Length == 0) continue;
                    messages[lang] = new OfferMessage(title, body, botao, dismiss.Length == 0 ? null : dismiss);
                }
            }

            return new OfferDocument(id, enabled, startsAt, endsAt, action, url, messages);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Control characters and markup are dropped. Whitespace runs collapse to one space, then the
    /// string is trimmed and capped.
    public static string Clean(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // Tags become a space rather than nothing, so "a<br>b" reads "a b" instead of "ab"; an
        // unclosed "<" removes the rest of the line.
        var withoutTags = Markup.Replace(value, " ");
        var sb = new StringBuilder(withoutTags.Length);
        foreach (var c in withoutTags)
            sb.Append(char.IsControl(c) ? ' ' : c);

        var collapsed = Spaces.Replace(sb.ToString(), " ").Trim();
        if (collapsed.Length <= max) return collapsed;

        // Truncate on a cut, adding an ellipsis, so an over-long value never shows up raw.
        return collapsed[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// StartsAt is inclusive and EndsAt exclusive: at exactly EndsAt the offer is already off.
    /// </summary>
    public static bool IsActive(OfferDocument offer, DateTimeOffset now)
    {
        if (!offer.Enabled) return false;
        if (offer.StartsAt is { } start && now < start) return false;
        if (offer.EndsAt is { } end && now >= end) return false;
        return true;
    }

    /// Picks the message for the host language, falling back to pt-BR, else null.
    public static OfferMessage? PickMessage(OfferDocument offer, string? language)
    {
        if (!string.IsNullOrWhiteSpace(language) && offer.Messages.TryGetValue(language, out var exact))
            return exact;
        return offer.Messages.TryGetValue(FallbackLanguage, out var fallback) ? fallback : null;
    }

    public static bool IsAllowedUrl(string? url)
    {
        // The 512-char cap is checked before Uri parsing so an oversized value is never parsed.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 512) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        // IdnHost compares the punycode form, so a Unicode look-alike host cannot match the ASCII
        // allowlist.
        return IsAllowedHost(uri.IdnHost);
    }

    public static bool IsAllowedHost(string host) =>
        host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("." + AllowedHost, StringComparison.OrdinalIgnoreCase);

    /// End-to-end for one machine: check the window and pick the language. Null means "show
    /// nothing".
    public static OfferToShow? Resolve(OfferDocument? offer, string? language, DateTimeOffset now)
    {
        if (offer is null || !IsActive(offer, now)) return null;
        // Message may be null when neither the host language nor pt-BR survived validation.
        return new OfferToShow(offer.Id, offer.Action, offer.Url, PickMessage(offer, language));
    }

    /// Who a practitioner offer is for. Expired keys and keys under manual review never see one.
    /// A portal account mismatch is otherwise shown. Unlicensed and Trial have never paid, and a
    /// machine that cannot reach the license server is treated as unpaid. Everything else is
    /// paying and never sees one.
    public static bool IsFreeAudience(LicenseSnapshot snapshot)
    {
        var status = snapshot.Status;

        // Expired and ManualReviewRequired are checked first, so they win even over a portal
        // account mismatch.
        if (status is LicenseStatus.Expired or LicenseStatus.ManualReviewRequired)
            return false;

        if (snapshot.PortalAccountMismatch)
            return true;

        return status is LicenseStatus.Unlicensed or LicenseStatus.Trial or LicenseStatus.ServerUnavailable;
    }

    /// Whether this machine may display the offer right now — not when it was already shown, not
    /// while the app is busy, and only for the free audience.
    public static bool ShouldShow(LicenseSnapshot snapshot, bool alreadyShown, bool appBusy) =>
        !alreadyShown && !appBusy && IsFreeAudience(snapshot);

    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// Absent or null is fine (no bound); a value that is present but unusable rejects the whole
    /// document, so a half-read offer cannot turn into a timebomb later.
    private static bool TryDate(JsonElement root, string name, out DateTimeOffset? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null) return true;
        if (el.ValueKind != JsonValueKind.String) return false;
        // A date without an offset is read as UTC, and all values are normalized to UTC before
        // comparison.
        if (!DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            return false;
        value = parsed;
        return true;
    }
}
