/*
 * Turns a signed manifest envelope into either an UpdateManifest or a failure reason. Verify reads
 * the outer object (schema 1, kid, payload and signature) and looks up the public key by kid. It
 * then checks the signature over the decoded payload bytes before ParsePayload reads any of them.
 * ParsePayload and ParseRelease reject the whole manifest by returning null on any bad field,
 * which Verify reports as Malformed, as it does for any exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorriTo.Licensing;

namespace NorriTo.Updates;

/// <summary>
/// Manifest is non-null only on success; Fail always pairs a failure with a null manifest.
/// </summary>
public sealed record ManifestVerification(ManifestFailure Failure, UpdateManifest? Manifest)
{
    public bool IsValid => Failure == ManifestFailure.None;
}

/// <summary>
/// Verifies and parses the update manifest: the signature first, then the schema and every field.
/// </summary>
public static partial class UpdateManifestVerifier
{
    /// <summary>
    /// Upper bound on an installer's declared size.
    /// </summary>
    public const long MaxInstallerBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Anchored at both ends, so only names like NorriTo-Setup-1.2.0.exe match, with no slashes,
    /// backslashes, colons or spaces.
    /// </summary>
    [GeneratedRegex(@"^NorriTo-Setup-[0-9A-Za-z.-]{1,64}\.exe$")]
    private static partial Regex FileNamePattern();

    /// <summary>
    /// Exactly 64 hex digits, the length of a hex SHA-256 digest; either case is accepted here.
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex HashPattern();

    /// <summary>Checks the signature before anything else, and then parses.</summary>
    public static ManifestVerification Verify(string json, IReadOnlyDictionary<string, string> keys)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Int gives null for a missing or non-integer field, and null is not 1, so an absent
            // schema is rejected too.
            if (root.ValueKind != JsonValueKind.Object || Int(root, "schema") != 1)
                return Fail(ManifestFailure.Malformed);

            var keyId = Str(root, "kid");
            var payload = Str(root, "payload");
            var signature = Str(root, "signature");
            if (keyId == null || payload == null || signature == null)
                return Fail(ManifestFailure.Malformed);

            if (!keys.TryGetValue(keyId, out var publicKeyBase64))
                return Fail(ManifestFailure.UnknownKid);

            // The signature covers the raw decoded bytes, and those same bytes are decoded as
            // UTF-8 for parsing, so what gets parsed is exactly what was signed.
            var payloadBytes = TokenVerifier.Base64Url(payload);
            var signatureBytes = TokenVerifier.Base64Url(signature);
            if (!TokenVerifier.VerifySignature(publicKeyBase64, payloadBytes, signatureBytes))
                return Fail(ManifestFailure.BadSignature);

            var manifest = ParsePayload(System.Text.Encoding.UTF8.GetString(payloadBytes));
            return manifest == null ? Fail(ManifestFailure.Malformed) : new ManifestVerification(ManifestFailure.None, manifest);
        }
        catch
        {
            return Fail(ManifestFailure.Malformed);
        }
    }

    private static UpdateManifest? ParsePayload(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema") != 1)
            return null;

        // The sequence must be a whole number of zero or more, for example 7; -1 is rejected.
        if (!root.TryGetProperty("sequence", out var seq) || !seq.TryGetInt64(out var sequence) || sequence < 0)
            return null;

        // A missing issuedAt makes Str return null, so the parse fails. A timestamp without an
        // offset is read as UTC.
        if (!DateTimeOffset.TryParse(Str(root, "issuedAt"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var issuedAt))
            return null;

        if (!AppVersion.TryParse(Str(root, "minSupported"), out var minSupported))
            return null;

        if (!root.TryGetProperty("channels", out var channels) || channels.ValueKind != JsonValueKind.Object)
            return null;

        var releases = new Dictionary<string, ChannelRelease>(StringComparer.Ordinal);
        // Only these two channel names are read, and any other key under channels is ignored. A
        // present channel that fails to parse rejects the whole manifest instead of dropping just
        // that channel.
        foreach (var name in new[] { UpdateRules.StableChannel, UpdateRules.TestChannel })
        {
            if (!channels.TryGetProperty(name, out var channel)) continue;
            var release = ParseRelease(channel);
            if (release == null) return null;
            releases[name] = release;
        }

        // A manifest with neither channel is treated as malformed.
        return releases.Count == 0 ? null : new UpdateManifest(sequence, issuedAt, minSupported, releases);
    }

    private static ChannelRelease? ParseRelease(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;

        if (!AppVersion.TryParse(Str(el, "version"), out var version)) return null;

        var releasedAt = Str(el, "releasedAt");
        var notesUrl = Str(el, "notesUrl");
        if (releasedAt == null || notesUrl == null || !UpdateRules.IsAllowedUrl(notesUrl)) return null;

        if (!el.TryGetProperty("installer", out var installer) || installer.ValueKind != JsonValueKind.Object)
            return null;

        var fileName = Str(installer, "fileName");
        var url = Str(installer, "url");
        var sha256 = Str(installer, "sha256");
        if (fileName == null || url == null || sha256 == null) return null;

        // The size must run from 1 up to MaxInstallerBytes, which is 524,288,000 bytes.
        if (!installer.TryGetProperty("size", out var sz) || !sz.TryGetInt64(out var size) || size <= 0 || size > MaxInstallerBytes)
            return null;

        // Nothing that resembles a path traversal is allowed in the name.
        if (!FileNamePattern().IsMatch(fileName) || !HashPattern().IsMatch(sha256) || !UpdateRules.IsAllowedUrl(url))
            return null;

        // The hash is stored lowercased, so an uppercase and a lowercase digest give equal
        // InstallerInfo values.
        return new ChannelRelease(version, releasedAt, notesUrl,
            new InstallerInfo(fileName, url, size, sha256.ToLowerInvariant()));
    }

    private static ManifestVerification Fail(ManifestFailure failure) => new(failure, null);

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Only numbers that fit an Int32 count, so a value like 1.5 gives null.
    /// </summary>
    private static int? Int(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.TryGetInt32(out var v) ? v : null;
}
