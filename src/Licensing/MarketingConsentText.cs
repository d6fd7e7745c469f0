namespace NorriTo.Licensing;

/// <summary>
/// Одна тема: маркетинговое согласие, по умолчанию НЕ отмечено.
/// </summary>
public static class MarketingConsentText
{
    /// <summary>Версия дословной формулировки.</summary>
    public const string Version = "signup.marketing@v1";

    /// <summary>Правило: ВСЕГДА выключено заранее.</summary>
    public const bool PreChecked = false;

    /// <summary>
    /// Спросить при регистрации только человека, о котором сервер ещё ничего не знает:
    /// <paramref name="serverState"/> сравнивается с учётом регистра с точной строкой <c>"unset"</c>.
    /// Любое другое значение (и его отсутствие) — повторно не спрашиваем.
    /// </summary>
    public static bool ShouldAsk(string serverState) =>
        string.Equals(serverState, "unset", StringComparison.Ordinal);
}
