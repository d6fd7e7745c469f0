namespace NorriTo.Portal;

/// <summary>What the booking page itself reports.</summary>
public sealed record BookingInfo(bool IsReady, string ServiceId, bool HasOtpField, bool ScriptsMissing = false);
