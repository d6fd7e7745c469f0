using System;
using System.Linq;

namespace NorriTo.Licensing;

/// <summary>
/// Pure view-model of the settings license card: a plain record, no UI type; the UI layer renders it and
/// resolves the keys. Carries the badge's tone and tooltip, the plan sentence, the days text and progress bar,
/// the email line, and the anonymous / activate-button flags.
/// </summary>
public sealed record LicenseCardModel(
    string PlanKey,             // license.card.plan.revoked | .mismatch | .complete | .free
    BadgeTone Tone,
    string TooltipKey,          // the badge's tooltip
    int? TooltipArgument,
    string? TooltipHint,
    LicenseCardDaysKind DaysKind,
    int Days,                   // argument of the license.card.days.* keys
    double? Progress,           // the days bar's filled fraction — null when no pass is running
    string? Email,              // the email on the account — null when anonymous or missing
    string? EmailDisplay,       // Email shortened by ShortenEmail for the card's single line
    bool EmailMissing,          // a non-anonymous account with no email
    bool IsAnonymous,
    bool ShowActivateButton)
{
    /// <summary>The license.card.* key of the days line — null when the card shows none.</summary>
    public string? DaysTextKey => DaysKind switch
    {
        LicenseCardDaysKind.Count => Days == 1
            ? LicenseCard.DaysOneKey
            : LicenseCard.DaysManyKey,
        LicenseCardDaysKind.Today => "license.card.today",
        LicenseCardDaysKind.Expired => "license.card.expired",
        LicenseCardDaysKind.NoPass => "license.card.noPass",
        LicenseCardDaysKind.SignIn => "license.card.signIn",
        _ => null,
    };
}

/// <summary>
/// Pure builder of the settings license card model: the plan sentence follows revoked, portal mismatch and
/// completeness, the email line shortens an email longer than 34 characters, and the days bar fills from the
/// remaining days against a 30- or 90-day reference, clamped to [0,1].
/// </summary>
public static class LicenseCard
{
    /// <summary>The singular days key.</summary>
    public const string DaysOneKey = "license.card.days.one";
    /// <summary>The plural days key.</summary>
    public const string DaysManyKey = "license.card.days.other";
    /// <summary>Longest email shown whole on the card.</summary>
    public const int MaxEmailChars = 34;
    /// <summary>Bar reference while at most this many days remain ...</summary>
    const double ShortPassDays = 30;
    /// <summary>... then this one; beyond it the bar is full.</summary>
    const double LongPassDays = 90;

    /// <summary>Model of the card from the license snapshot and the registered email.</summary>
    public static LicenseCardModel Build(LicenseSnapshot snapshot, string? email, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var badge = LicensePresentation.Badge(snapshot, now, zone);
        var anonymous = snapshot.Status == LicenseStatus.Anonymous;
        var revoked = snapshot.Status == LicenseStatus.Revoked;
        // Revoked takes precedence: a revoked pass never shows the mismatch sentence.
        var mismatch = snapshot.PortalAccountMismatch && !revoked;
        var planKey = revoked
            ? "license.card.plan.revoked"
            : mismatch
                ? "license.card.plan.mismatch"
                : snapshot.IsComplete
                    ? "license.card.plan.complete"
                    : "license.card.plan.free";
        // The anonymous pass has no email at all — the card carries none.
        var displayEmail = anonymous || string.IsNullOrWhiteSpace(email) ? null : email!.Trim();

        // Branch order matters: anonymous, then revoked, then a running pass, then expired, then
        // no pass.
        LicenseCardDaysKind daysKind;
        var days = 0;
        double? progress = null;
        if (anonymous)
        {
            daysKind = LicenseCardDaysKind.SignIn;
        }
        else if (revoked)
        {
            // A revoked pass shows no days line.
            daysKind = LicenseCardDaysKind.None;
        }
        else if (snapshot.PassExpiresAt is { } expiry && expiry > now && (snapshot.IsComplete || mismatch))
        {
            days = LicensePresentation.DaysRemaining(expiry, now, zone);
            daysKind = days == 0 ? LicenseCardDaysKind.Today : LicenseCardDaysKind.Count;
            // Progress uses exact fractional days, while the days text comes from the calendar
            // count in the zone.
            var remaining = (expiry - now).TotalDays;
            // With 12 days left the bar is 12/30 = 0.4; with 45 it is 45/90 = 0.5; beyond 90 days
            // the reference equals the remaining time, so the bar is full.
            var reference = remaining <= ShortPassDays ? ShortPassDays : remaining <= LongPassDays ? LongPassDays : remaining;
            progress = Math.Clamp(remaining / reference, 0d, 1d);
        }
        else if (LicensePresentation.IsExpired(snapshot.PassExpiresAt, now))
        {
            daysKind = LicenseCardDaysKind.Expired;
        }
        else
        {
            daysKind = LicenseCardDaysKind.NoPass;
        }

        return new LicenseCardModel(
            planKey,
            badge.Tone,
            badge.TooltipKey,
            badge.TooltipArgument,
            badge.TooltipHint,
            daysKind,
            days,
            progress,
            displayEmail,
            displayEmail is null ? null : ShortenEmail(displayEmail, MaxEmailChars),
            !anonymous && displayEmail is null,
            anonymous,
            badge.ShowActivateButton);
    }

    /// <summary>An email longer than <paramref name="max"/> keeps the start of its local part, then "…", then
    /// everything from the last @ on, for <paramref name="max"/> characters in all; without a usable @ it is cut
    /// to max − 1 characters plus "…".</summary>
    public static string ShortenEmail(string email, int max = MaxEmailChars)
    {
        // An email that fits within max is returned unchanged, with no ellipsis.
        if (email.Length <= max)
        {
            return email;
        }

        var at = email.LastIndexOf('@');
        if (at > 0)
        {
            var suffix = email[at..];
            // The one is for "…"; a local part under three characters is not worth keeping, so the
            // plain cut below is used.
            var localKeep = max - suffix.Length - 1;
            if (localKeep >= 3)
            {
                // "…" (one character) separates the two ends.
                return email[..localKeep] + "…" + suffix;
            }
        }

        // Assumes max is at least 1; e.g. max 34 keeps 33 characters plus "…".
        return email[..(max - 1)] + "…";
    }
}
