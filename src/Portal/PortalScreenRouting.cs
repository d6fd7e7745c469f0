/*
 * Turns what was read from the portal page into a ScreenDecision: which screen it is, which action
 * buttons to show or hide, an optional status key with arguments, and flags asking the caller to
 * update its own state. The methods keep no state. The caller holds values such as
 * formOtpEntryHandled, calendarStatusInitialized and loginFilledByAssistant, and should feed the
 * returned Mark/Reset flags back into them so one-time actions and statuses are not repeated on
 * the next read.
 */
namespace NorriTo.Portal;

using NorriTo.Licensing;

public sealed record ScreenDecision(
    PortalScreen Screen,
    IReadOnlyList<(ActionButton Button, bool Visible)> Buttons,
    string? StatusKey = null,
    object[]? StatusArguments = null,
    bool MarkFormOtpEntryHandled = false,
    bool RequestOtpOnEntry = false,
    bool MarkCalendarStatusInitialized = false,
    bool ResetLoginFilledByAssistant = false,
    bool AutoFillOnEntry = false)
{
    /// <summary>
    /// False only for PortalScreen.Other, which the fallback paths use when the page matched none
    /// of the known screens.
    /// </summary>
    public bool Recognized => Screen != PortalScreen.Other;
}

public static class ScreenRouting
{
    /// <summary>
    /// While a challenge page is up, every login, form, OTP and calendar search button is hidden.
    /// </summary>
    public static ScreenDecision Challenge() => new(
        PortalScreen.Challenge,
        new[] { (ActionButton.AutoLogin, false), (ActionButton.ContinueLogin, false),
            (ActionButton.FillForm, false), (ActionButton.Otp, false),
            (ActionButton.FindNextAvailability, false), (ActionButton.FindBestDay, false) },
        "status.challengeDetected");

    public static ScreenDecision Booking(
        BookingInfo? booking,
        bool profileAvailableOnEntry,
        bool formOtpEntryHandled,
        bool statusHoldActive)
    {
        // Without booking info this is not treated as a booking screen. Only FillForm is listed,
        // so the decision says nothing about the other buttons.
        if (booking is null)
            return new ScreenDecision(PortalScreen.Other, new[] { (ActionButton.FillForm, false) });

        // Otp is always offered on a booking screen. FillForm needs both a saved profile and a
        // ready form.
        var buttons = new List<(ActionButton, bool)>
        {
            (ActionButton.AutoLogin, false), (ActionButton.ContinueLogin, false),
            (ActionButton.Otp, true),
            (ActionButton.FillForm, profileAvailableOnEntry && booking.IsReady)
        };
        if (booking.ScriptsMissing)
        {
            // FillForm is filtered out and re-added as hidden, while the other buttons keep their
            // values. No status arguments are sent with "status.formIncomplete".
            var hidden = buttons.Where(b => b.Item1 != ActionButton.FillForm).ToList();
            hidden.Add((ActionButton.FillForm, false));
            return new ScreenDecision(
                PortalScreen.Booking,
                hidden,
                "status.formIncomplete");
        }

        // True at most once per form, provided the caller sets formOtpEntryHandled after it
        // receives MarkFormOtpEntryHandled. With an OTP field, the OTP request and auto-fill both
        // run on entry and no status is set.
        var shouldTriggerOtp = booking.IsReady && !formOtpEntryHandled;
        if (shouldTriggerOtp && booking.HasOtpField)
        {
            return new ScreenDecision(PortalScreen.Booking, buttons,
                MarkFormOtpEntryHandled: true, RequestOtpOnEntry: true,
                AutoFillOnEntry: true);
        }
        // An active status hold suppresses the status and its arguments. Example: the form is
        // ready, there is no profile and no hold, so the status is "status.serviceWillBeSaved"
        // with the ServiceId as its argument.
        var formStatus = statusHoldActive
            ? null
            : (!booking.IsReady ? "status.formLoading"
            : profileAvailableOnEntry ? "status.serviceProfileAvailable" : "status.serviceWillBeSaved");
        return new ScreenDecision(PortalScreen.Booking, buttons, formStatus,
                formStatus is null ? null : new object[] { booking.ServiceId },
                MarkFormOtpEntryHandled: shouldTriggerOtp,
                AutoFillOnEntry: shouldTriggerOtp);
    }

    /// <summary>
    /// Plans that allow OneClickBooking get FindNextAvailability and all others get FindBestDay, so
    /// on a normal calendar screen exactly one search button shows.
    /// </summary>
    public static ActionButton CalendarSearchButton(PlanEntitlements entitlements)
        => entitlements.Allows(AppFeature.OneClickBooking)
            ? ActionButton.FindNextAvailability : ActionButton.FindBestDay;

    public static ScreenDecision Calendar(
        bool isCalendar, bool calendarStatusInitialized, bool onServices,
        PlanEntitlements entitlements, bool scriptsMissing = false)
    {
        // Off the calendar, Otp is shown only on the services page and both search buttons are
        // hidden.
        if (!isCalendar)
            return new ScreenDecision(PortalScreen.Other, new[] {
                (ActionButton.Otp, onServices),
                (ActionButton.FindNextAvailability, false), (ActionButton.FindBestDay, false) });

        var search = CalendarSearchButton(entitlements);
        // With scripts missing, FindBestDay is always hidden and FindNextAvailability stays only
        // for plans that allow it. The incomplete status is returned on every call, whether or not
        // the calendar status was initialized.
        if (scriptsMissing)
            return new ScreenDecision(
                PortalScreen.Calendar,
                new[] {
                    (ActionButton.AutoLogin, false),
                    (ActionButton.ContinueLogin, false), (ActionButton.Otp, false),
                    (ActionButton.FindNextAvailability, search == ActionButton.FindNextAvailability),
                    (ActionButton.FindBestDay, false) },
                "status.calendarIncomplete",
                MarkCalendarStatusInitialized: !calendarStatusInitialized);
        // "status.calendarReady" appears only while calendarStatusInitialized is false. Once the
        // caller records the Mark flag, later calls carry no status.
        return new ScreenDecision(
            PortalScreen.Calendar,
            new[] { (ActionButton.AutoLogin, false),
                    (ActionButton.ContinueLogin, false), (ActionButton.Otp, false),
                    (ActionButton.FindNextAvailability,  search == ActionButton.FindNextAvailability),
                    (ActionButton.FindBestDay,  search == ActionButton.FindBestDay) },
            calendarStatusInitialized ? null : "status.calendarReady",
            MarkCalendarStatusInitialized: !calendarStatusInitialized);
    }

    public static ScreenDecision Login(
        LoginInfo? state, bool isIamLoginRoute, bool hasCredentials, bool loginFilledByAssistant)
    {
        var loginButtonsHidden = new (ActionButton, bool)[] { (ActionButton.AutoLogin, false), (ActionButton.ContinueLogin, false) };
        // A null state means the page was not read yet. A status appears only on the IAM login
        // route.
        if (state is null)
            return new ScreenDecision(PortalScreen.LoginUnread, loginButtonsHidden,
                isIamLoginRoute ? (hasCredentials ? "status.loginDetected" : "status.enterLogin") : null);

        // AutoLogin and ContinueLogin are never both visible: each needs a ready state and
        // credentials, and loginFilledByAssistant picks between them. Example: ready, with
        // credentials, already filled, so only ContinueLogin shows.
        if ((isIamLoginRoute && state.IsReady) || state.IsLogin)
            return new ScreenDecision(PortalScreen.Login, new[] {
                (ActionButton.AutoLogin, state.IsReady && hasCredentials && !loginFilledByAssistant),
                (ActionButton.ContinueLogin, state.IsReady && hasCredentials && loginFilledByAssistant) },
                hasCredentials ? "status.loginDetected" : "status.enterLogin");

        if (state.Authenticated)
            return new ScreenDecision(PortalScreen.Authenticated, loginButtonsHidden);

        // Leaving the login flow for another page asks the caller to clear loginFilledByAssistant,
        // so the next login page offers AutoLogin again.
        return new ScreenDecision(PortalScreen.Other, loginButtonsHidden, ResetLoginFilledByAssistant: true);
    }

    /// <summary>
    /// The "not ready" status and hidden login buttons apply only on the IAM route with
    /// credentials. Otherwise the button list is empty and leaves the buttons as they were.
    /// </summary>
    public static ScreenDecision ReadFailed(bool isIamLoginRoute, bool hasCredentials)
        => isIamLoginRoute && hasCredentials
            ? new ScreenDecision(PortalScreen.Other,
                new[] { (ActionButton.AutoLogin, false), (ActionButton.ContinueLogin, false) },
                "status.loginNotReady")
            : new ScreenDecision(PortalScreen.Other, Array.Empty<(ActionButton, bool)>());
}
