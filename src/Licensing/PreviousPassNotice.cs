/*
 * Decides whether a signed-out user should hear about an earlier pass bought with the same e-mail,
 * comparing addresses after trimming and invariant lowercasing. The notice is skipped once it or
 * the offer has been shown in this run.
 */
using System.Security.Cryptography;

namespace NorriTo.Licensing;

/// <summary>
/// Whether to tell a signed-out user about an earlier pass bought with the same e-mail.
/// </summary>
public static class PreviousPassNotice
{
    public static string? Normalize(string? email)
    {
        var normalized = (email ?? string.Empty).Trim().ToLowerInvariant();
        // Blank input becomes null, so two missing or whitespace-only addresses never count as the
        // same.
        return normalized.Length != 0 ? normalized : null;
    }

    public static bool SameEmail(string? portalEmail, string? previousEmail)
    {
        var portal = Normalize(portalEmail);
        var previous = Normalize(previousEmail);
        return portal != null && previous != null && string.Equals(portal, previous, StringComparison.Ordinal);
    }

    public static bool ShouldNotify(LicenseStatus status, string? portalEmail, string? previousLicenseEmail,
        bool alreadyShownThisRun, bool offerAlreadyShownThisRun)
        => status == LicenseStatus.Anonymous
           && !alreadyShownThisRun
           && !offerAlreadyShownThisRun
           && SameEmail(portalEmail, previousLicenseEmail);

    public static string MaskedEmail(string email) => PrenotamiEmailHasher.MaskHint(email);
}
