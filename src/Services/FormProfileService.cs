/*
 * Keeps form captures and profiles for each service, keyed by the digits of the service code.
 * Pages feed field values and attachments through MergeCapture and CaptureAttachment, which build
 * a single pending profile in memory. SaveIfSubmitting or SavePending then writes that profile
 * through the ProfileStore. Save fills in the service and consulate names from what was captured
 * from the page, the listing, the profile itself and the file already stored. SaveSnapshot is
 * separate: it keeps the raw form snapshots of each service as a latest copy plus a history of
 * files. Pending and the two name dictionaries are shared state with no locking; only snapshot
 * writes are serialized.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriTo.Profiles;
using NorriTo.Portal;
using NorriTo.Storage;

namespace NorriTo.Services;

public sealed class FormProfileService
{
    /// <summary>
    /// Snapshot files are written indented and with camelCase names, and read back
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private readonly string snapshotsRoot;
    private readonly Func<string, string> translate;
    private readonly Action<string> log;
    private readonly object snapshotSync = new();
    /// <summary>
    /// Names seen on the page, per service id, merged across calls by ApplyCapturedNames and
    /// consulted first by Save.
    /// </summary>
    private readonly Dictionary<string, ServiceNames> pageCapturedNames = new(StringComparer.Ordinal);

    /// <summary>
    /// Names from the service listing, filled by callers; Save uses them after the page-captured
    /// names.
    /// </summary>
    public Dictionary<string, ServiceNames> ListedNames { get; } = new(StringComparer.Ordinal);

    public FormProfileService(string profilesRoot, string snapshotsRoot, Func<string, string> translate, Action<string> log)
    {
        Store = new ProfileStore(profilesRoot);
        this.snapshotsRoot = snapshotsRoot;
        this.translate = translate;
        this.log = log;
    }

    public ProfileStore Store { get; }
    public string SnapshotsRoot => snapshotsRoot;

    /// <summary>The merged capture of the form being filled right now, not yet saved to disk.</summary>
    public FormProfile? Pending { get; set; }

    /// <summary>
    /// Keeps only the digits, so "AB-123" gives "123"; a code with no digits at all throws a
    /// user-facing error instead of producing an empty path.
    /// </summary>
    private string ServiceDigits(string serviceId)
    {
        var numeric = new string(serviceId.Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(numeric)) throw new UserFacingException(translate("error.invalidServiceCode"));
        return numeric;
    }

    public string ProfilePath(string serviceId) => Store.ProfilePath(ServiceDigits(serviceId));
    public string AttachmentsDirectory(string serviceId) => Store.AttachmentsDirectory(ServiceDigits(serviceId));
    public bool Has(string serviceId) => File.Exists(ProfilePath(serviceId));
    /// <summary>
    /// A file that deserializes to null raises the invalid-profile error; other parse or IO errors
    /// from the read pass through.
    /// </summary>
    public FormProfile Load(string serviceId) => JsonSerializer.Deserialize<FormProfile>(File.ReadAllText(ProfilePath(serviceId)), ProfileStore.JsonOptions)
                                                 ?? throw new UserFacingException(translate("error.invalidProfile"));

    public void Save(FormProfile profile)
    {
        var path = ProfilePath(profile.ServiceId);
        // Only a missing FirstSavedUtc is filled in; a value that is already set is carried
        // through untouched.
        if (profile.FirstSavedUtc == null)
            profile = profile with
            {
                // Brand-new profiles start now; existing files resolve from what is stored and the file timestamps.
                FirstSavedUtc = File.Exists(path)
                    ? Licensing.ProfileFirstSaved.Resolve(
                        ReadStoredFirstSaved(path), File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path))
                    : DateTime.UtcNow
            };
        ListedNames.TryGetValue(profile.ServiceId, out var listed);
        pageCapturedNames.TryGetValue(profile.ServiceId, out var captured);
        // Read only when the file exists, and used only as the last fallback for names.
        var existing = File.Exists(path) ? Store.TryLoad(profile.ServiceId) : null;
        // Names captured from the page come first, then the listing, then the profile's own,
        // then what was already stored.
        profile = profile with
        {
            ServiceName = captured?.ServiceName ?? listed?.ServiceName ?? profile.ServiceName ?? existing?.ServiceName,
            ConsulateName = captured?.ConsulateName ?? listed?.ConsulateName ?? profile.ConsulateName ?? existing?.ConsulateName
        };
        Store.Save(profile);
    }

    /// <summary>Saves the pending capture, if any; when saving fails it stays pending.</summary>
    public void SavePending()
    {
        if (Pending == null) return;
        // Pending is cleared only after Save returns, so a failed save keeps the capture for a
        // later attempt.
        try { Save(Pending); Pending = null; } catch (Exception) { /* stays pending */ }
    }

    /// <summary>When a navigation on the portal's own hosts lands on the pending service's booking page,
    /// saves the pending capture and returns its service id.</summary>
    public string? SaveIfSubmitting(Uri uri)
    {
        if (Pending == null) return null;
        // Links off the portal's hosts, and paths other than exactly /Services/Booking/{ServiceId}
        // (case-insensitive), are ignored without saving.
        if (!PortalUrls.IsPortalHost(uri)) return null;
        var expected = "/Services/Booking/" + Pending.ServiceId;
        if (!uri.AbsolutePath.Equals(expected, StringComparison.OrdinalIgnoreCase)) return null;
        // If Save throws, the exception propagates and Pending stays set, because it is cleared
        // only afterwards.
        Save(Pending);
        var savedServiceId = Pending.ServiceId;
        Pending = null;
        return savedServiceId;
    }

    /// <summary>
    /// Merges what the current page declares over the pending capture for the same service, or over
    /// the saved profile of the same service and consulate, and keeps the result as pending. An
    /// unchosen list never overwrites a choice already made; any other incoming value does.
    /// </summary>
    public void MergeCapture(string serviceId, string consulateId, List<FormFieldValue> incomingFields)
    {
        var existing = MergeBase(serviceId, consulateId);
        Pending = Merge(existing, serviceId, consulateId, incomingFields);
    }

    private FormProfile? MergeBase(string serviceId, string consulateId)
    {
        // A pending capture for the same service wins even when its consulate differs. The
        // consulate check below applies only to the saved profile.
        if (Pending is { } pending && pending.ServiceId.Equals(serviceId, StringComparison.Ordinal))
            return pending;
        try
        {
            if (!Has(serviceId)) return null;
            var anterior = Load(serviceId);
            // A saved profile for another consulate is not merged, so its answers do not leak into
            // this consulate's form.
            return anterior.ConsulateId.Equals(consulateId, StringComparison.Ordinal) ? anterior : null;
        }
        catch (Exception) { return null; }
    }

    public static FormProfile Merge(FormProfile? existing, string serviceId, string consulateId, List<FormFieldValue> incomingFields)
    {
        var campos = new Dictionary<string, FormFieldValue>(StringComparer.Ordinal);
        // Fields from the base are kept only when it belongs to the same service, keyed by field
        // key, and incoming fields override them.
        if (existing != null && existing.ServiceId.Equals(serviceId, StringComparison.Ordinal))
            foreach (var c in existing.Fields) campos[c.Key] = c;
        foreach (var incoming in incomingFields)
            // An unchosen list (empty or "0" value, no selected text) cannot overwrite a choice already saved.
            if (!IsUnchosenList(incoming) || !campos.TryGetValue(incoming.Key, out var existingField) || IsUnchosenList(existingField))
                campos[incoming.Key] = incoming;
        // The saved time is always now; the first-saved time and the names are inherited from the
        // base, if there is one.
        return new FormProfile(serviceId, consulateId, DateTime.UtcNow, campos.Values.ToList(), existing?.FirstSavedUtc,
            existing?.ServiceName, existing?.ConsulateName);
    }

    /// <summary>
    /// Counts as unchosen only for select-type fields whose value is "" or "0" and whose selected
    /// text is blank; a null Value is not unchosen.
    /// </summary>
    private static bool IsUnchosenList(FormFieldValue field)
        => field.Type.StartsWith("select", StringComparison.OrdinalIgnoreCase)
           && field.Value is "" or "0" && string.IsNullOrWhiteSpace(field.SelectedText);

    public CapturedAttachment? CaptureAttachment(FileCaptureMessage message)
    {
        if (string.IsNullOrWhiteSpace(message.ServiceId) || string.IsNullOrWhiteSpace(message.Key) || string.IsNullOrWhiteSpace(message.DataBase64))
            return null;
        // Invalid base64 throws a FormatException to the caller; only missing fields return null.
        var data = Convert.FromBase64String(message.DataBase64);
        // The file is named by the SHA-256 of its bytes, so identical uploads share one file and
        // are written only once.
        var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var extension = SanitizeAttachmentExtension(message.FileName);
        var storedName = hash + extension;
        var directory = AttachmentsDirectory(message.ServiceId);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, storedName);
        if (!File.Exists(path)) AtomicFile.WriteAllBytes(path, data);
        var stored = new FormFieldValue(message.Key, message.Name, "file", "attachment:" + storedName, message.FileName, null);
        // The field stores a reference to the file ("attachment:" plus the stored name) along with
        // the original file name, merged like any other field.
        MergeCapture(message.ServiceId, message.ConsulateId, [stored]);
        return new CapturedAttachment(storedName, data.Length, hash);
    }

    public static string SanitizeAttachmentExtension(string fileName)
    {
        // Keeps only the letters and digits of the extension and lowercases them: "scan.P-DF"
        // gives ".pdf", and a name without an extension gives "".
        var extension = new string(Path.GetExtension(fileName).Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrWhiteSpace(extension) ? string.Empty : "." + extension.ToLowerInvariant();
    }

    /// <summary>
    /// Works on the raw extension, lowercased; anything not listed maps to the generic binary type.
    /// </summary>
    public static string GuessMimeType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };

    /// <summary>Remembers, per service, the service and consulate names the page shows, and applies
    /// them to the pending capture and to the saved profile.</summary>
    public void ApplyCapturedNames(string serviceId, PageContext context)
    {
        // The service name is trusted only when the context reports it came from a "hidden"
        // source; the consulate name is taken as given.
        var given = new ServiceNames(
            context.Service.Source == "hidden" ? context.Service.Name : null,
            context.Consulate.Name);
        if (given.ServiceName == null && given.ConsulateName == null) return;
        pageCapturedNames.TryGetValue(serviceId, out var previous);
        // A name that is missing from this page keeps the one remembered from an earlier page of
        // the same service.
        var names = given with
        {
            ServiceName = given.ServiceName ?? previous?.ServiceName,
            ConsulateName = given.ConsulateName ?? previous?.ConsulateName
        };
        // Stored before the try, so Save picks these names up even if the updates below fail.
        pageCapturedNames[serviceId] = names;
        try
        {
            if (Pending is { } pending && pending.ServiceId == serviceId)
                Pending = pending with
                {
                    ServiceName = names.ServiceName ?? pending.ServiceName,
                    ConsulateName = names.ConsulateName ?? pending.ConsulateName
                };
            if (!Has(serviceId)) return;
            var profile = Load(serviceId);
            var serviceName = names.ServiceName ?? profile.ServiceName;
            var consulateName = names.ConsulateName ?? profile.ConsulateName;
            // The profile is rewritten only when a name actually changes, so repeated navigations
            // do not touch the file.
            if (serviceName == profile.ServiceName && consulateName == profile.ConsulateName) return;
            var updated = profile with { ServiceName = serviceName, ConsulateName = consulateName };
            Store.Save(updated);
        }
        catch (Exception) { /* name from service doesn't break navigation nor deserve shared log */ }
    }

    // Form snapshots of the portal's pages, kept per service with a history.
    public void SaveSnapshot(string json, PageContext? context)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Non-digits are stripped from the serviceId; a result that is empty or longer than 10
        // digits drops the snapshot silently. A missing "serviceId", "sig" or "fields" property
        // throws from GetProperty.
        var serviceId = new string((root.GetProperty("serviceId").GetString() ?? string.Empty).Where(char.IsDigit).ToArray());
        if (serviceId.Length > 10 || serviceId.Length == 0) return;
        var sig = root.GetProperty("sig").GetString() ?? string.Empty;
        // Identity of the snapshot is the SHA-256 of its sig string, not of the whole JSON.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sig))).ToLowerInvariant();
        var dir = Path.Combine(snapshotsRoot, "service-" + serviceId);
        var latestPath = Path.Combine(dir, "latest.json");
        lock (snapshotSync)
        {
            // An identical snapshot (same sig) is not written again.
            if (File.Exists(latestPath))
                using (var existingDoc = JsonDocument.Parse(File.ReadAllBytes(latestPath)))
                {
                    // Skips only when the hash matches and either no context is offered or the
                    // stored copy already has a non-null pageContext.
                    if (existingDoc.RootElement.TryGetProperty("hash", out var stored) && stored.GetString() == hash
                        // A stored snapshot without pageContext is written again once a context arrives.
                        && (context == null || existingDoc.RootElement.TryGetProperty("pageContext", out var storedContext) && storedContext.ValueKind != JsonValueKind.Null)) return;
                }
            var historyDir = Path.Combine(dir, "history");
            Directory.CreateDirectory(historyDir);
            var fields = root.GetProperty("fields");
            var snapshotJson = JsonSerializer.Serialize(new
            {
                serviceId,
                consulateId = root.TryGetProperty("consulateId", out var consulateElement) ? consulateElement.GetString() : null,
                path = root.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null,
                capturedUtc = DateTime.UtcNow,
                hash,
                fieldCount = fields.GetArrayLength(),
                pageContext = context?.ToDiagnostic(),
                fields
            }, SnapshotJsonOptions);
            var html = root.TryGetProperty("html", out var htmlProperty) ? htmlProperty.GetString() : null;
            // The history name is the UTC time to the second plus the first 8 hex characters of
            // the hash, so two different forms saved in the same second do not collide.
            var stamp = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{hash[..8]}";
            AtomicFile.WriteAllText(Path.Combine(historyDir, stamp + ".json"), snapshotJson);
            if (!string.IsNullOrEmpty(html)) AtomicFile.WriteAllText(Path.Combine(historyDir, stamp + ".html"), html);
            if (!string.IsNullOrEmpty(html)) AtomicFile.WriteAllText(Path.Combine(dir, "latest.html"), html);
            // latest.json is written after the history files, and it is the file the duplicate
            // check reads on the next call.
            AtomicFile.WriteAllText(latestPath, snapshotJson);
            log($"Snapshot do formulário salvo: serviço={serviceId}; campos={fields.GetArrayLength()}; hash={hash[..12]}");
        }
    }

    public void Forget(string? serviceId)
    {
        // A null id clears any pending capture; otherwise only a capture for that exact service is
        // dropped.
        if (serviceId == null || Pending?.ServiceId == serviceId) Pending = null;
    }

    /// <summary>
    /// Reads the raw JSON so that a stored first-saved date is found under any casing of the name.
    /// A missing, non-string or unparseable value, or an unreadable file, returns null.
    /// </summary>
    private static DateTime? ReadStoredFirstSaved(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var property in doc.RootElement.EnumerateObject())
                if (property.Name.Equals("firstSavedUtc", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && property.Value.TryGetDateTime(out var parsed))
                    return parsed.ToUniversalTime();
        }
        catch (Exception) { /* sem campo legível: recai no fallback */ }
        return null;
    }
}
