using System.Text.Json;
using System.Text.RegularExpressions;
using NorriTo.Storage;

namespace NorriTo.Portal;

/// <summary>
/// Keeps the small lookup lists here for reuse between passes — the booking types, the
/// relationship types and the data lists a booking page needs before the person can be asked
/// anything. They are not specific to any person, so they are fetched once, remembered, and
/// can be handed back from here without travelling to the portal. The portal still answers for real
/// whenever there is no copy, or the copy has aged out.
///
/// Kept per language: the lists are translated, so one language's copy can never answer for another's.
/// </summary>
public sealed class PortalListCache
{
    /// <summary>How long a copy is used before the portal is asked again.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>Far larger than any of the lists; stops a runaway response from being kept.</summary>
    public const int MaxLength = 200_000;

    private readonly string root;

    /// <param name="root">The profile pass's purpose-named application data folder.</param>
    public PortalListCache(string root)
    {
        this.root = root;
    }

    const string BookingTypesPath = "/Services/GetBookingTypes";
    const string RelationshipPath = "/Services/GetRelationshipType";
    const string DataValuesPath = "/Services/GetDdlValuesByID";
    const string DataPrefix = "ddl-";

    /// <summary>
    /// The data list ids the booking form is known to read; each is always part of the preload.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownDataTypeIds = ["17", "23", "11"];

    /// <summary>A language code as the page presents it, e.g. <c>en-US</c> or <c>it</c>.</summary>
    static readonly Regex LanguagePattern =
        new(@"^[a-z]{2,3}(-[a-z0-9]{2,8})?$", RegexOptions.CultureInvariant);

    static readonly Regex DataId = new(@"^[0-9]{1,6}$", RegexOptions.CultureInvariant);

    /// <summary>Which list this address is for — a name that never carries a person's value.</summary>
    public static string? KeyFor(Uri uri)
    {
        if (!PortalUrls.IsPortalHost(uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.Equals(BookingTypesPath, StringComparison.OrdinalIgnoreCase))
            return uri.Query.Length <= 1 ? "bookingtypes" : null;
        if (path.Equals(RelationshipPath, StringComparison.OrdinalIgnoreCase))
            return uri.Query.Length <= 1 ? "relationship" : null;

        // A data list names its table with a number. Only that number is kept in the name: any other
        // parameter the site sends alongside it is not identity and must not scatter one list over
        // several copies, and a value that is not a number goes nowhere near a file name.
        if (!path.Equals(DataValuesPath, StringComparison.OrdinalIgnoreCase))
            return null;
        var id = LocalResponses.QueryValue(uri, "id");
        // A second parameter gets no name rather than being dropped: "?id=17" becomes "ddl-17",
        // while "?id=17&x=1" is not cached. The id must be one to six digits.
        if (id is null || !DataId.IsMatch(id) || uri.Query.Contains('&'))
            return null;
        return DataPrefix + id;
    }

    /// <summary>
    /// The language in a canonical form, or <c>null</c> when none was sent or it is not one the
    /// portal names. Falling back to a default instead would serve one person another's language.
    /// </summary>
    public static string? NormalizeLanguage(string? language)
    {
        var value = language?.Trim().ToLowerInvariant();
        // The value is lower-cased before matching, so "en-US" is stored under "en-us"; "en_US"
        // and forms with more than one subtag are refused. Only a matching value is ever used as a
        // folder name.
        return value is not null && LanguagePattern.IsMatch(value) ? value : null;
    }

    /// <summary>
    /// The stored list, or <c>null</c> when there is none for this language or it is no longer
    /// fresh. A copy stored under another language is never returned in its place.
    /// </summary>
    public string? TryGet(Uri uri, string? language, DateTime nowUtc)
    {
        var name = KeyFor(uri);
        if (name is null || NormalizeLanguage(language) is not { } lang)
            return null;

        try
        {
            var path = FilePath(lang, name);
            if (!File.Exists(path))
                return null;

            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
            if (entry is null || (nowUtc - entry.StoredUtc) > MaxAge)
                return null;

            // The body is checked again on read, so a stored file that no longer holds a list is
            // treated as absent.
            return IsList(entry.Body) ? entry.Body : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The lists still worth fetching for this language: none stored, or the copy is no longer
    /// fresh enough for the preload.
    /// </summary>
    public IReadOnlyList<PreloadItem> PendingItems(string? language, DateTime nowUtc)
    {
        return PreloadAddresses()
            .Where(address => !IsFresh(address, language, nowUtc))
            .Select(address => new PreloadItem(address, KeyFor(address)!, PreloadGroup.Form))
            .ToList();
    }

    /// <summary>
    /// A copy is fresh only while <see cref="TryGet"/> still answers with it and it is inside its
    /// <em>preload</em> age (<see cref="PreloadRules.FreshFor"/>).
    /// </summary>
    bool IsFresh(Uri address, string? language, DateTime nowUtc)
    {
        if (TryGet(address, language, nowUtc) is null)
            return false;

        // TryGet answered, so the language normalised and the address has a name; neither can be
        // null here.
        var path = FilePath(NormalizeLanguage(language)!, KeyFor(address)!);
        try
        {
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
            return entry is not null && (nowUtc - entry.StoredUtc) <= PreloadRules.FreshFor;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A copy that cannot be read yet is a copy still needed.
            return false;
        }
    }

    /// <returns><c>true</c> when the list is now the one held for this language.</returns>
    public bool Store(Uri uri, string? language, int status, string? contentType, string body, DateTime nowUtc)
    {
        var name = KeyFor(uri);
        if (name is null || NormalizeLanguage(language) is not { } lang || status != 200)
            return false;

        // The response is text so it may be saved as text; what was actually received is a list.
        if (!(contentType?.Contains("json", StringComparison.OrdinalIgnoreCase) ?? false))
            return false;
        if (!IsList(body))
            return false;

        Directory.CreateDirectory(Path.Combine(root, lang));
        AtomicFile.WriteAllText(FilePath(lang, name),
            JsonSerializer.Serialize(new Entry(nowUtc, body)));
        return true;
    }

    /// <summary>
    /// The list addresses to preload: the booking type list, the relationship list, and one data list
    /// for each known id and each id a copy already on disk names.
    /// </summary>
    public IReadOnlyList<Uri> PreloadAddresses()
    {
        // The sorted set drops duplicates and fixes the order, so the known ids give 11, 17 and 23
        // in that sequence.
        var dataTypeIds = new SortedSet<int>(KnownDataTypeIds.Select(int.Parse));

        // A copy left on disk by an earlier build still identifies the datatype it asked for.
        try
        {
            if (Directory.Exists(root))
                foreach (var file in Directory.EnumerateFiles(root, DataPrefix + "*.json", SearchOption.AllDirectories))
                {
                    // "ddl-17.json" gives "17". Every language folder is searched, so an id seen
                    // under any one language is preloaded for all of them.
                    var id = Path.GetFileNameWithoutExtension(file)[DataPrefix.Length..];
                    if (DataId.IsMatch(id))
                        dataTypeIds.Add(int.Parse(id));
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The known ids are still worth fetching when the folder cannot be read.
        }

        const string Origin = "https://prenotami.esteri.it";
        return
        [
            new Uri(Origin + BookingTypesPath),
            new Uri(Origin + RelationshipPath),
            .. dataTypeIds.Select(id => new Uri($"{Origin}{DataValuesPath}/?id={id}"))
        ];
    }

    /// <summary>The portal's answer to these calls: value/text pairs, as opposed to the page an error produces.</summary>
    static bool IsList(string body)
    {
        if (string.IsNullOrWhiteSpace(body) || body.Length > MaxLength)
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // An empty array is refused, as is any element that is not an object carrying both
            // Value and Text.
            return doc.RootElement.ValueKind == JsonValueKind.Array
                && doc.RootElement.GetArrayLength() > 0
                && doc.RootElement.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("Value", out _) && item.TryGetProperty("Text", out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private string FilePath(string language, string key) => Path.Combine(root, language, key + ".json");

    private sealed record Entry(DateTime StoredUtc, string Body);
}
