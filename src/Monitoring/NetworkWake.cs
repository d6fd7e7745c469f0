namespace NorriTo.Monitoring;

/// <summary>
/// Сигнал пробудження від мережі: епізод, час виявлення і час, після якого сигнал застаріває (UTC).
/// </summary>
public sealed record NetworkWake(string Episode, DateTime FoundAtUtc, DateTime ExpiresAtUtc);
