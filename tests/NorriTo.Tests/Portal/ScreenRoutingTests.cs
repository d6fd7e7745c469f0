using NorriTo.Licensing;
using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class ScreenRoutingTests
{
    private static readonly PlanEntitlements Free = Entitlements.For(null);
    private static readonly PlanEntitlements Complete =
        Entitlements.For(new LicenseSnapshot(LicensePlan.Complete, null, LicenseStatus.Complete, null));

    /// <summary>
    /// The last entry for a button decides its visibility; a button not listed gives null.
    /// </summary>
    private static bool? Shown(ScreenDecision decision, ActionButton button) =>
        decision.Buttons.Where(b => b.Button == button).Select(b => (bool?)b.Visible).LastOrDefault();

    [Fact]
    public void EachScreenGetsItsButtonsAndStatus()
    {
        var challenge = ScreenRouting.Challenge();
        Assert.Equal((PortalScreen.Challenge, "status.challengeDetected"), (challenge.Screen, challenge.StatusKey));
        // A challenge page hides every button.
        Assert.All(challenge.Buttons, b => Assert.False(b.Visible));

        var booking = ScreenRouting.Booking(new BookingInfo(true, "4996", HasOtpField: false), true, false, false);
        Assert.Equal(("status.serviceProfileAvailable", true, true), (booking.StatusKey, booking.AutoFillOnEntry, Shown(booking, ActionButton.FillForm)));
        Assert.Equal(["4996"], booking.StatusArguments!);

        var calendar = ScreenRouting.Calendar(true, false, false, Complete);
        Assert.Equal((true, false), (Shown(calendar, ActionButton.FindNextAvailability), Shown(calendar, ActionButton.FindBestDay)));
        // The free plan searches with FindBestDay, while the Complete plan shows
        // FindNextAvailability.
        Assert.Equal(ActionButton.FindBestDay, ScreenRouting.CalendarSearchButton(Free));

        var login = ScreenRouting.Login(new LoginInfo(true, false, true), false, hasCredentials: true, loginFilledByAssistant: false);
        Assert.Equal((PortalScreen.Login, true, false), (login.Screen, Shown(login, ActionButton.AutoLogin), Shown(login, ActionButton.ContinueLogin)));
        // A failed read with the first flag false is not a recognized screen.
        Assert.False(ScreenRouting.ReadFailed(false, true).Recognized);
    }

    [Fact]
    public void BookingRules()
    {
        // Without booking info only FillForm is listed, and it is hidden.
        Assert.Equal([(ActionButton.FillForm, false)], ScreenRouting.Booking(null, true, false, false).Buttons);

        var missing = ScreenRouting.Booking(new BookingInfo(true, "1", false, ScriptsMissing: true), true, false, false);
        // Missing scripts hide FillForm, show the OTP button and report the form as incomplete.
        Assert.Equal(("status.formIncomplete", false, true), (missing.StatusKey, Shown(missing, ActionButton.FillForm), Shown(missing, ActionButton.Otp)));

        var otp = ScreenRouting.Booking(new BookingInfo(true, "1", HasOtpField: true), false, false, false);
        // The first entry with an OTP field asks for the OTP once, marks it handled and sets no
        // status.
        Assert.Equal((true, true, null), (otp.RequestOtpOnEntry, otp.MarkFormOtpEntryHandled, otp.StatusKey));
        var again = ScreenRouting.Booking(new BookingInfo(true, "1", HasOtpField: true), false, formOtpEntryHandled: true, false);
        // Once the entry is handled no OTP request is repeated.
        Assert.Equal((false, "status.serviceWillBeSaved"), (again.RequestOtpOnEntry, again.StatusKey));

        // While the form is not ready the status reads formLoading.
        Assert.Equal("status.formLoading", ScreenRouting.Booking(new BookingInfo(false, "1", false), true, true, false).StatusKey);
        var held = ScreenRouting.Booking(new BookingInfo(true, "1", false), true, true, statusHoldActive: true);
        // An active status hold clears both the status key and its arguments.
        Assert.Equal((null, null), (held.StatusKey, held.StatusArguments));
    }

    [Fact]
    public void CalendarRules()
    {
        var free = ScreenRouting.Calendar(true, calendarStatusInitialized: true, false, Free);
        // When the calendar status is already initialized no status is set and it is not marked
        // again.
        Assert.Equal((false, true, null, false), (Shown(free, ActionButton.FindNextAvailability), Shown(free, ActionButton.FindBestDay), free.StatusKey, free.MarkCalendarStatusInitialized));

        var missing = ScreenRouting.Calendar(true, false, false, Complete, scriptsMissing: true);
        // With scripts missing the Complete plan still shows FindNextAvailability, and the status
        // reports the calendar as incomplete.
        Assert.Equal((true, false, "status.calendarIncomplete"), (Shown(missing, ActionButton.FindNextAvailability), Shown(missing, ActionButton.FindBestDay), missing.StatusKey));

        // Off the calendar but on the services page, the screen is Other and the OTP button stays
        // visible.
        var off = ScreenRouting.Calendar(false, false, onServices: true, Complete);
        Assert.Equal((PortalScreen.Other, true), (off.Screen, Shown(off, ActionButton.Otp)));
    }

    [Fact]
    public void LoginRules()
    {
        // With no login info the screen is LoginUnread; on IAM the status depends on stored
        // credentials, elsewhere there is none.
        Assert.Equal((PortalScreen.LoginUnread, "status.loginDetected"), Route(null, iam: true, credentials: true));
        Assert.Equal((PortalScreen.LoginUnread, "status.enterLogin"), Route(null, iam: true, credentials: false));
        Assert.Equal((PortalScreen.LoginUnread, null), Route(null, iam: false, credentials: true));
        Assert.Equal((PortalScreen.Login, "status.enterLogin"), Route(new LoginInfo(false, false, true), iam: true, credentials: false));
        // The second flag on the login info routes to Authenticated without a status.
        Assert.Equal((PortalScreen.Authenticated, null), Route(new LoginInfo(false, true, true), iam: false, credentials: true));

        var filled = ScreenRouting.Login(new LoginInfo(true, false, true), false, true, loginFilledByAssistant: true);
        Assert.Equal((false, true), (Shown(filled, ActionButton.AutoLogin), Shown(filled, ActionButton.ContinueLogin)));
        // The assistant-filled mark is reset once the first login flag is false.
        Assert.True(ScreenRouting.Login(new LoginInfo(false, false, true), false, true, true).ResetLoginFilledByAssistant);

        Assert.Equal("status.loginNotReady", ScreenRouting.ReadFailed(true, true).StatusKey);
        // A failed read with the second flag false lists no buttons.
        Assert.Empty(ScreenRouting.ReadFailed(true, false).Buttons);
    }

    private static (PortalScreen, string?) Route(LoginInfo? state, bool iam, bool credentials)
    {
        var decision = ScreenRouting.Login(state, iam, credentials, false);
        return (decision.Screen, decision.StatusKey);
    }
}
