using System.Globalization;
using System.Text.RegularExpressions;

namespace NorriTo.Licensing;

public sealed record PurchaseStartResult(
    bool Ok,
    LicenseError Error,
    string? CheckoutUrl,
    string? PairingId,
    DateTimeOffset? ExpiresAt,
    int? RetryAfterSeconds = null);

public sealed record PurchasePollResult(
    bool Ok,
    LicenseError Error,
    PurchaseState? State,
    LicenseSnapshot? Snapshot,
    int? RetryAfterSeconds = null);

public sealed record LicenseBadgeInfo(
    string TextKey,
    string TooltipKey,
    BadgeTone Tone,
    bool ShowActivateButton,
    int? TooltipArgument = null,
    string? TooltipHint = null);

/// <summary>Pure translation from license state to UI presentation. No UI deps.</summary>
public static class LicensePresentation
{
    /// <summary>
    /// The default poll interval lies inside the 3–60 second clamp range used for server hints.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan PollIntervalMin = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan PollIntervalMax = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The pattern requires one @ and a dot in the domain, with no spaces. Input is trimmed before
    /// matching, but the 254-character limit is checked on the untrimmed string.
    /// </summary>
    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static LicenseBadgeInfo Badge(LicenseSnapshot snapshot, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // A portal account mismatch outranks every status except Revoked, so a revoked licence
        // always shows the revoked badge.
        if (snapshot.PortalAccountMismatch
            && snapshot.Status != LicenseStatus.Revoked)
        {
            // With no bound-account hint the tooltip key has nothing to fill in, so a separate key
            // is used.
            return string.IsNullOrWhiteSpace(snapshot.BoundAccountHint)
                ? new LicenseBadgeInfo(
                    "license.mismatch.badge",
                    "license.tip.mismatchNoHint",
                    BadgeTone.Warning,
                    ShowActivateButton: false)
                : new LicenseBadgeInfo(
                    "license.mismatch.badge",
                    "license.tip.mismatch",
                    BadgeTone.Warning,
                    ShowActivateButton: false,
                    TooltipHint: snapshot.BoundAccountHint);
        }

        switch (snapshot.Status)
        {
            case LicenseStatus.Revoked:
                return new LicenseBadgeInfo(
                    "license.revoked",
                    "license.tip.revoked",
                    BadgeTone.Revoked,
                    ShowActivateButton: false);

            // OfflineGrace and Complete only show the registered badge when the snapshot is
            // complete; otherwise they fall through to the free badge below.
            case LicenseStatus.OfflineGrace when snapshot.IsComplete:
                return new LicenseBadgeInfo(
                    "license.registered",
                    "license.tip.offline",
                    BadgeTone.Warning,
                    ShowActivateButton: false);

            case LicenseStatus.Complete when snapshot.IsComplete:
            {
                var days = DaysRemaining(snapshot.PassExpiresAt, now, zone);
                // DaysRemaining returns 0 both for "expires later today" and for no or lapsed
                // expiry, so the expiry > now check picks the "today" tooltip only for a pass
                // still running; a lapsed one falls to the plain complete tip with argument 0.
                return days is 0 && snapshot.PassExpiresAt is { } expiry && expiry > now
                    ? new LicenseBadgeInfo(
                        "license.registered",
                        "license.tip.completeToday",
                        BadgeTone.Registered,
                        ShowActivateButton: false)
                    : new LicenseBadgeInfo(
                        "license.registered",
                        "license.tip.complete",
                        BadgeTone.Registered,
                        ShowActivateButton: false,
                        TooltipArgument: days);
            }

            case LicenseStatus.ServerUnavailable:
                return new LicenseBadgeInfo(
                    "license.free",
                    "license.tip.unavailable",
                    BadgeTone.Warning,
                    ShowActivateButton: true);

            case LicenseStatus.Anonymous:
                return new LicenseBadgeInfo(
                    "license.free",
                    "license.tip.anonymous",
                    BadgeTone.Neutral,
                    ShowActivateButton: true);
        }

        // OfflineGrace / Complete without a complete snapshot, and any other status.
        return snapshot.ClockSuspect
            ? new LicenseBadgeInfo("license.free", "license.tip.clock", BadgeTone.Warning, ShowActivateButton: true)
            : new LicenseBadgeInfo("license.free", "license.tip.free", BadgeTone.Neutral, ShowActivateButton: true);
    }

    /// <summary>
    /// Whole local days from now until the pass expiry, measured on calendar dates in <paramref name="zone"/>
    /// so "today" stays stable across DST. 0 means "today" — or already lapsed (callers check expiry first).
    /// </summary>
    public static int DaysRemaining(DateTimeOffset? expiresAt, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // A null or already-reached expiry gives 0, the same value as "ends later today".
        if (expiresAt is not { } expiry || expiry <= now) return 0;
        var tz = zone ?? TimeZoneInfo.Local;
        var expiryDay = TimeZoneInfo.ConvertTime(expiry, tz).Date;
        var today = TimeZoneInfo.ConvertTime(now, tz).Date;
        // This counts calendar dates, not 24-hour spans. An expiry tomorrow at 01:00 seen at 23:00
        // today gives 1. The Max guards against a negative result, which could only come from
        // offset conversion.
        return Math.Max(0, (int)(expiryDay - today).TotalDays);
    }

    /// <summary>Still-accepted pass expiry: entitlements carry until the authenticated server expiry.</summary>
    public static DateTimeOffset? ActivePassEnd(LicenseSnapshot snapshot, DateTimeOffset now)
        => snapshot.IsComplete && snapshot.PassExpiresAt is { } expiry && expiry > now ? expiry : null;

    public static string FormatDate(DateTimeOffset value, System.Globalization.CultureInfo culture, TimeZoneInfo? zone = null)
        => TimeZoneInfo.ConvertTime(value, zone ?? TimeZoneInfo.Local).ToString("d", culture);

    /// <summary>
    /// Read-only preview of the pass expiry after buying <paramref name="days"/> more days: the
    /// current end carries forward (extending adds to it); an absent or lapsed pass starts now. Wall-clock
    /// time and UTC offset are then pinned so a DST end on that exact day cannot move the date. Display-only —
    /// the authenticated server computes and accepts the real expiry.
    /// </summary>
    public static DateTimeOffset ResultingEnd(
        DateTimeOffset? currentEnd,
        int days,
        DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        // A missing or lapsed pass starts from now, so buying 30 days with an expired pass ends 30
        // days from today and not 30 days after the old end.
        var current = currentEnd is { } currentEnd2 && currentEnd2 > now ? currentEnd2 : now;
        var local = TimeZoneInfo.ConvertTime(current, tz);
        // Adding days to the local wall time rather than to the UTC instant keeps the same clock
        // time on the target date across a DST change. For example, 10:00 plus 30 days stays 10:00
        // even if the offset moved by an hour.
        var wall = DateTime.SpecifyKind(local.DateTime.AddDays(days), DateTimeKind.Unspecified);
        // IsInvalidTime is true only inside a spring-forward gap; shifting by one hour moves the
        // wall time past the gap so GetUtcOffset gives the offset that applies after it. Ambiguous
        // fall-back times are kept and take the offset GetUtcOffset picks.
        if (tz.IsInvalidTime(wall)) wall = wall.AddHours(1); // a spring-forward gap falls an hour later
        return new DateTimeOffset(wall, tz.GetUtcOffset(wall));
    }

    /// <summary>
    /// The date a pass buying <paramref name="days"/> more would run to, for the payment clarity line —
    /// null when there is no still-valid pass to extend.
    /// </summary>
    public static string? ResultingDateText(
        LicenseSnapshot snapshot,
        int days,
        DateTimeOffset now,
        System.Globalization.CultureInfo culture,
        TimeZoneInfo? zone = null)
    {
        // Returns null unless the snapshot is complete and its expiry is still in the future, so
        // the preview line only appears when extending a running pass.
        if (ActivePassEnd(snapshot, now) is not { } end) return null;
        return FormatDate(ResultingEnd(end, days, now, zone), culture, zone);
    }

    public static bool IsExpired(DateTimeOffset? expiresAt, DateTimeOffset now)
        => expiresAt is { } expiry && expiry <= now;

    public static string MismatchWarningKey(string? hint)
        => string.IsNullOrWhiteSpace(hint)
            ? "license.mismatch.warningNoHint"
            : "license.mismatch.warning";

    /// <summary>
    /// The portal card's "Move this purchase to this device" action is offered only when there is
    /// something for it to do (a payment this install is bound to, or a different signed-in account)
    /// and the portal call can succeed (not signed out).
    /// </summary>
    public static bool ShowRebindButton(LicenseSnapshot snapshot)
        => snapshot.Status != LicenseStatus.Anonymous
           && snapshot.Status != LicenseStatus.Revoked
           && (snapshot.PrenotamiBound || snapshot.PortalAccountMismatch);

    /// <summary>The server's move cooldown has passed (null = the server did not say, so try).</summary>
    public static bool IsRebindAvailable(DateTimeOffset? availableAt, DateTimeOffset now)
        => availableAt is not { } at || at <= now;

    /// <summary>
    /// The earliest local date the next move is allowed, for the cooldown notice.
    /// </summary>
    public static string RebindDateText(
        DateTimeOffset availableAt,
        System.Globalization.CultureInfo culture,
        TimeZoneInfo? zone = null)
        => FormatDate(availableAt, culture, zone);

    /// <summary>
    /// Without a known cooldown date, RebindTooSoon uses the generic key, since the date-bearing
    /// message would have nothing to show.
    /// </summary>
    public static string RebindErrorKey(LicenseError error, bool hasDate = true) => error switch
    {
        LicenseError.InvalidCode => "license.rebind.error.invalidCode",
        LicenseError.RebindTooSoon => hasDate
            ? "license.rebind.error.tooSoon"
            : "license.error.rebindTooSoon",
        _ => ErrorKey(error),
    };

    /// <summary>
    /// Any error not listed, including None, maps to the unknown key.
    /// </summary>
    public static string ErrorKey(LicenseError error) => error switch
    {
        LicenseError.ServerUnavailable => "license.error.serverUnavailable",
        LicenseError.InvalidRequest => "license.error.invalidRequest",
        LicenseError.InvalidCode => "license.error.invalidCode",
        LicenseError.RateLimited => "license.error.rateLimited",
        LicenseError.Revoked => "license.error.revoked",
        LicenseError.PrenotamiMismatch => "license.error.prenotamiMismatch",
        LicenseError.DeviceLimit => "license.error.deviceLimit",
        LicenseError.DeviceNotBound => "license.error.deviceNotBound",
        LicenseError.InvalidToken => "license.error.invalidToken",
        LicenseError.PaymentsUnavailable => "license.error.paymentsUnavailable",
        LicenseError.NotFound => "license.error.notFound",
        LicenseError.RefundWindowClosed => "license.error.refundWindowClosed",
        LicenseError.RebindTooSoon => "license.error.rebindTooSoon",
        LicenseError.NotSignedIn => "license.error.notSignedIn",
        LicenseError.InvalidResponse => "license.error.invalidResponse",
        _ => "license.error.unknown",
    };

    /// <summary>Loose email check; the real validation happens server-side.</summary>
    public static bool IsValidEmail(string? email)
        => !string.IsNullOrWhiteSpace(email) && email.Length <= 254 && EmailPattern.IsMatch(email.Trim());

    /// <summary>Number of digits in a valid code.</summary>
    public const int CodeLength = 6;

    /// <summary>Keeps only the ASCII digits of the input, so pasted separators are dropped.</summary>
    public static string NormalizeCode(string? input) =>
        new((input ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Validity is checked after normalising, so "123-456" counts as valid and "1234567" does not.
    /// </summary>
    public static bool IsValidCode(string? input) =>
        NormalizeCode(input).Length == CodeLength;

    /// <summary>
    /// Unknown counts as transient, so unrecognised failures are retried up to the failure cap.
    /// </summary>
    public static bool IsTransient(LicenseError error) => error is
        LicenseError.ServerUnavailable or LicenseError.RateLimited or LicenseError.InvalidResponse or LicenseError.Unknown;

    /// <summary>
    /// Clamp the app's base poll interval by the server's Retry-After (clients may slow down,
    /// never hammer). Null/non-positive hint uses the base interval.
    /// </summary>
    public static TimeSpan NextPollDelay(int? retryAfterSeconds)
    {
        // Covers null, zero and negative hints, which all fall back to the base 4 seconds.
        if (retryAfterSeconds is not > 0)
            return PollInterval;
        var hinted = TimeSpan.FromSeconds(retryAfterSeconds.Value);
        // Hints are clamped to 3–60 seconds. For example, 1 becomes 3, 30 stays 30, and 120
        // becomes 60.
        if (hinted < PollIntervalMin)
            return PollIntervalMin;
        return hinted > PollIntervalMax ? PollIntervalMax : hinted;
    }

    /// <summary>
    /// Interpret one poll result: terminal states stop, pending states keep polling, transient errors
    /// keep polling until the consecutive-failure cap, other errors stop.
    /// </summary>
    public static PollDecision DecidePoll(PurchasePollResult result, int consecutiveFailures)
    {
        // Failure count rules: a non-transient error stops at once and resets the count; a
        // transient error adds one; any successful result resets it to 0.
        if (!result.Ok)
        {
            if (!IsTransient(result.Error))
                return new PollDecision(PollAction.Error, TimeSpan.Zero, 0, result.Error);

            var next = consecutiveFailures + 1;
            // With a cap of 6, the sixth consecutive transient failure in a row stops polling with
            // that error. The first five continue and report no error.
            return next >= PollMaxConsecutiveFailures
                ? new PollDecision(PollAction.Error, TimeSpan.Zero, next, result.Error)
                : new PollDecision(PollAction.Continue, NextPollDelay(result.RetryAfterSeconds), next, LicenseError.None);
        }

        return result.State switch
        {
            PurchaseState.Delivered => new PollDecision(PollAction.Delivered, TimeSpan.Zero, 0, LicenseError.None),
            PurchaseState.Expired => new PollDecision(PollAction.Expired, TimeSpan.Zero, 0, LicenseError.None),
            PurchaseState.Failed => new PollDecision(PollAction.Failed, TimeSpan.Zero, 0, LicenseError.None),
            PurchaseState.Paid => new PollDecision(PollAction.ContinuePaid, NextPollDelay(result.RetryAfterSeconds), 0,
                LicenseError.None),
            _ => new PollDecision(PollAction.Continue, NextPollDelay(result.RetryAfterSeconds), 0, LicenseError.None),
        };
    }

    public const int PollMaxConsecutiveFailures = 6;
}
