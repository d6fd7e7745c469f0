using System;

namespace NorriTo.Licensing;

/// <summary>
/// Which confirmation dialog the app shows after a manual login:
/// none → "Save"; saved account but new password → "Update"; a different account → "Replace".
/// Pure domain logic — the UI caller resolves the wording from the returned key.
/// </summary>
public static class CredentialsPrompt
{
    /// <summary>
    /// A typed email or password that is empty never prompts; blank typed values are checked before
    /// the saved file so a failed or empty login cannot offer Save.
    /// </summary>
    public static CredentialsPromptCase Decide(
        bool hasSavedFile,
        string? savedEmail,
        string? savedPassword,
        string? typedEmail,
        string? typedPassword,
        string? declinedEmailHash = null)
    {
        if (string.IsNullOrWhiteSpace(typedEmail) || string.IsNullOrEmpty(typedPassword))
        {
            return CredentialsPromptCase.None;
        }

        // No saved file at all: any complete typed login offers Save, whatever the other saved
        // arguments hold.
        if (!hasSavedFile)
        {
            return CredentialsPromptCase.Save;
        }

        // A saved file with a blank email gives no basis to compare against, so no dialog is
        // offered rather than a Replace.
        if (string.IsNullOrWhiteSpace(savedEmail))
        {
            return CredentialsPromptCase.None;
        }

        // Emails compare trimmed and case-insensitively, matching the trim and lower-casing used
        // by the hasher, so a declined hash recorded for one spelling still matches.
        if (!string.Equals(savedEmail.Trim(), typedEmail.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // If the user already declined the Replace question for this email, don't ask again.
            var declinedSame = !string.IsNullOrEmpty(declinedEmailHash)
                && string.Equals(declinedEmailHash, PrenotamiEmailHasher.Hash(typedEmail), StringComparison.Ordinal);
            return declinedSame ? CredentialsPromptCase.None : CredentialsPromptCase.ReplaceAccount;
        }

        // Same account: the comparison is on the password only, case-sensitive.
        return string.Equals(savedPassword, typedPassword, StringComparison.Ordinal)
            ? CredentialsPromptCase.None
            : CredentialsPromptCase.UpdatePassword;
    }

    /// <summary>The i18n key of the dialog for a case, or null when no dialog is shown.</summary>
    public static string? DialogKey(CredentialsPromptCase kind) => kind switch
    {
        CredentialsPromptCase.Save => "dialog.saveCredentials",
        CredentialsPromptCase.UpdatePassword => "dialog.updateCredentials",
        CredentialsPromptCase.ReplaceAccount => "dialog.replaceCredentials",
        _ => null,
    };

    /// <summary>
    /// Same mapping as DialogKey but for the status line after the user accepts; None yields null.
    /// </summary>
    public static string? StatusKey(CredentialsPromptCase kind) => kind switch
    {
        CredentialsPromptCase.Save => "status.loginSaved",
        CredentialsPromptCase.UpdatePassword => "status.loginUpdated",
        CredentialsPromptCase.ReplaceAccount => "status.loginReplaced",
        _ => null,
    };
}

/// <summary>
/// Salted local hash of a Prenotami login email — an anonymous fingerprint of the account.
/// </summary>
public static class PrenotamiEmailHasher
{
    /// <summary>
    /// Changing the salt changes every hash, so stored declined-email hashes stop matching and the
    /// Replace question comes back.
    /// </summary>
    const string Salt = "NorriTo.prenotami-email.v1";

    /// <summary>SHA-256 of the salt plus the trimmed, lower-cased email (hex, lowercase).</summary>
    public static string Hash(string email)
    {
        var normalized = email.Trim().ToLowerInvariant();
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Salt + normalized));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Obfuscated form of an email for **display** only — e.g. j***@gmail.com. Never used for a comparison (the hash is).
    /// Keeps the first character of the local part (a surrogate pair stays whole), masks the rest,
    /// and keeps everything from the <c>@</c> on. Null when it is not a recognisable email.</summary>
    public static string? MaskHint(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var normalized = email.Trim().ToLowerInvariant();
        var at = normalized.IndexOf('@');
        // Rejects an @ at the start, at the end, or more than once, so the mask always has a
        // non-empty local part and domain.
        if (at < 1 || at == normalized.Length - 1 || normalized.IndexOf('@', at + 1) >= 0)
        {
            return null;
        }

        // One code unit (BMP, the usual case) or a surrogate pair (supplementary: emoji, some CJK).
        var firstLength = char.IsSurrogate(normalized[0]) && normalized.Length > 1 ? 2 : 1;
        return normalized[..firstLength] + "***" + normalized[at..];
    }
}
