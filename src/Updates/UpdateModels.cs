using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using NorriTo.Licensing;

namespace NorriTo.Updates;

/// <summary>Whether the running version should move.</summary>
public enum UpdateStatus
{
    UpToDate,
    Available,
    Required,
}

/// <summary>What one update check tells the user.</summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    Available,
    Required,
    Failed,
}

/// <summary>Why a manifest was refused.</summary>
public enum ManifestFailure
{
    None,
    Malformed,
    UnknownKid,
    BadSignature,
}

/// <summary>
/// An app version: three or four numeric parts, compared part by part; a missing fourth part
/// counts as 0. <see cref="ToString"/> gives the dotted text.
/// </summary>
public sealed record AppVersion(int Major, int Minor, int Patch, int? Build = null) : IComparable<AppVersion>
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out AppVersion? version)
    {
        version = null;
        var parts = (text ?? "").Split('.');
        if (parts.Length is < 3 or > 4) return false;
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None admits ASCII digits only: no sign, no spaces.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
        }
        version = new AppVersion(numbers[0], numbers[1], numbers[2], parts.Length == 4 ? numbers[3] : null);
        return true;
    }

    public int CompareTo(AppVersion? other) => other is null
        ? 1
        : (Major, Minor, Patch, Build ?? 0).CompareTo((other.Major, other.Minor, other.Patch, other.Build ?? 0));

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => Build is { } build ? $"{Major}.{Minor}.{Patch}.{build}" : $"{Major}.{Minor}.{Patch}";
}

/// <summary>A verified update manifest: its sequence (for anti-rollback), when it was issued, and the release per channel.</summary>
public sealed record UpdateManifest(
    long Sequence,
    DateTimeOffset IssuedAt,
    AppVersion MinSupported,
    IReadOnlyDictionary<string, ChannelRelease> Channels);

/// <summary>One channel's release.</summary>
public sealed record ChannelRelease(AppVersion Version, string ReleasedAt, string NotesUrl, InstallerInfo Installer);

/// <summary>The installer a release points at.</summary>
public sealed record InstallerInfo(string FileName, string Url, long Size, string Sha256);

/// <summary>Where the update manifest lives. The environment variable points it elsewhere (a test or local server).</summary>
public static class UpdateEndpoints
{
    public const string ProductionUrl = "https://" + UpdateRules.AllowedHost + "/app/update.json";

    public const string OverrideEnvironmentVariable = "NORRITO_UPDATE_URL";

    private static string? Override =>
        Environment.GetEnvironmentVariable(OverrideEnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;

    /// <summary>Whether the override is set; only then does the default service relax its host check.</summary>
    public static bool IsOverridden => Override is not null;

    public static string Url => Override ?? ProductionUrl;
}

/// <summary>The manifest-signing public keys by kid; the manifests are signed with the licence production key.</summary>
public static class UpdateKeys
{
    public static IReadOnlyDictionary<string, string> All => LicenseKeys.All;
}
