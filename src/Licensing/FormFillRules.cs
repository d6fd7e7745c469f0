using System.Text.Json;
using System.Text.Json.Serialization;
using NorriTo.Storage;

namespace NorriTo.Licensing;

public static class ProfileFirstSaved
{
    public static DateTime Resolve(DateTime? stored, DateTime? fileCreatedUtc, DateTime? fileModifiedUtc)
    {
        // A stored value wins even when the file times are earlier.
        if (stored.HasValue) return stored.Value;
        var fromFile = new[] { fileCreatedUtc, fileModifiedUtc }
            .Where(t => t.HasValue && t.Value.Year > 1601) // 1601 is the file system's "no time"
            .Select(t => t!.Value).ToList();
        // Takes the earlier usable time, e.g. created before modified gives the created time;
        // DateTime.MinValue when neither is usable.
        return fromFile.Count > 0 ? fromFile.Min() : DateTime.MinValue;
    }
}

/// <summary>
/// Which of the calendar's matching days to take.
/// </summary>
public static class CalendarDayPicker
{
    public static T? Pick<T>(IReadOnlyList<T> days, CalendarScanMode mode)
    {
        // An empty list gives default (null for reference types).
        if (days.Count == 0) return default;
        // Last takes the first element; any other mode takes the second and falls back to the
        // first when only one exists.
        return mode switch
        {
            CalendarScanMode.Last => days[0],
            _ => days.Count >= 2 ? days[1] : days[0],
        };
    }
}

/// <summary>
/// Which status resource key to show after filling the form.
/// </summary>
public static class FillStatusPlanner
{
    public const string Plain = "status.formFilled";
    public const string Partial = "status.formFilledPartial";
    public const string OtpPlan = "status.formFilledOtpPlan";
    public const string PartialOtpPlan = "status.formFilledPartialOtpPlan";

    /// <param name="otpBlockedByPlan">The turbo code (OTP) is blocked by the plan.</param>
    /// <param name="otpNoticeAlreadyShown">The plan notice about OTP was already shown.</param>
    public static string Decide(bool partial, bool otpBlockedByPlan, bool otpNoticeAlreadyShown) =>
        otpBlockedByPlan && !otpNoticeAlreadyShown
            ? (partial ? PartialOtpPlan : OtpPlan)
            : (partial ? Partial : Plain);
}

public sealed class OnceGate
{
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// True only on the first call for a key; keys compare case-sensitively.
    /// </summary>
    public bool TryFirst(string key) => seen.Add(key);
}
