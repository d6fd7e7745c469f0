using System.Collections.Concurrent;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Licensing;

public static class OtpTurboGate
{
    /// <summary>Stop the OTP-turbo clock only if it was already running and the plan doesn't include it.</summary>
    public static bool MustStopClock(bool clockActive, PlanEntitlements entitlements)
        => clockActive && !entitlements.Allows(AppFeature.OtpTurbo);
}
