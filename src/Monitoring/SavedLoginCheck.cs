namespace NorriTo.Monitoring;

/// <summary>
/// Перевірка збереженого облікового запису перед автоматичним входом: чи є файл, чи він читається,
/// чи заповнені email і пароль, і чи збігається email з тим, що показує портал.
/// </summary>
public static class SavedLoginCheck
{
    public static SavedLoginVerdict Decide(bool fileExists, bool readable, string? savedEmail, string? savedPassword, string? portalEmail)
    {
        if (!fileExists) return SavedLoginVerdict.Missing;
        // Email must have non-space text, but the password is only checked for empty, so a
        // whitespace password counts as usable.
        if (!readable || string.IsNullOrWhiteSpace(savedEmail) || string.IsNullOrEmpty(savedPassword))
            return SavedLoginVerdict.Unusable;
        // An empty or null portal email skips the comparison and yields Ok; comparison trims both
        // sides and ignores case.
        var portal = (portalEmail ?? "").Trim();
        if (portal.Length > 0 && !string.Equals(portal, savedEmail.Trim(), StringComparison.OrdinalIgnoreCase))
            return SavedLoginVerdict.DifferentAccount;
        return SavedLoginVerdict.Ok;
    }
}
