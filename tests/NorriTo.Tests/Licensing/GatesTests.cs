using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class GatesTests
{
    /// <summary>
    /// A complete plan and status with no expiry, last verified at the Unix epoch.
    /// </summary>
    private static readonly LicenseSnapshot CompletePass =
        new(LicensePlan.Complete, null, LicenseStatus.Complete, DateTimeOffset.UnixEpoch);

    [Fact]
    public void TheFreePlanGetsTheReducedOffer()
    {
        var free = Entitlements.For(LicenseSnapshot.Anonymous);

        Assert.False(free.Allows(AppFeature.OneClickBooking));
        Assert.Equal(FormFillMode.Partial, free.FillMode);
        Assert.Equal(CalendarScanMode.FirstAvailableDay, free.CalendarScanMode);
        Assert.True(OtpTurboGate.MustStopClock(true, free));
        // Partial fill leaves a select that already has a value and fills an empty text field.
        Assert.False(PartialFill.ShouldFill(free.FillMode, "select-one", "ddlCity", "Roma", ""));
        Assert.True(PartialFill.ShouldFill(free.FillMode, "text", "name", "", ""));
        // The free scan mode picks the second of three days, not the first.
        Assert.Equal("b", CalendarDayPicker.Pick(["a", "b", "c"], free.CalendarScanMode));
        Assert.Equal(FillStatusPlanner.PartialOtpPlan, FillStatusPlanner.Decide(true, otpBlockedByPlan: true, otpNoticeAlreadyShown: false));
        Assert.Equal(LicensePlan.Complete, Entitlements.Info(AppFeature.Attachments).RequiredPlan);
        Assert.Equal(6, Entitlements.All.Count);

        var gate = new OnceGate();
        // OnceGate answers true only on the first call for a key.
        Assert.True(gate.TryFirst("otp"));
        Assert.False(gate.TryFirst("otp"));
        // With no stored date the second argument is taken, not the later third one.
        Assert.Equal(new DateTime(2026, 1, 1), ProfileFirstSaved.Resolve(null, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1)));
    }

    [Fact]
    public void OnlyACompleteMatchingLicenceGetsEverything()
    {
        Assert.True(Entitlements.For(CompletePass).IsComplete);
        // A portal account mismatch drops a complete pass to the same object as no licence.
        Assert.Same(Entitlements.For(null), Entitlements.For(CompletePass with { PortalAccountMismatch = true }));
        Assert.False(Entitlements.For(CompletePass with { Plan = LicensePlan.Free }).AttachmentsEnabled);
        Assert.False(OtpTurboGate.MustStopClock(true, Entitlements.For(CompletePass)));
    }

    /// <summary>
    /// Types match ignoring case; file inputs are never filled, even in full mode; a non-empty
    /// source blocks partial fill.
    /// </summary>
    [Theory]
    [InlineData(FormFillMode.Full, "file", "cv", "", "", false)]
    [InlineData(FormFillMode.Partial, "SELECT-ONE", "TypeOfBookingDDL", "", "", true)]
    [InlineData(FormFillMode.Full, "select-one", "city", "Roma", "", true)]
    [InlineData(FormFillMode.Partial, "TEXT", "name", "", "", true)]
    [InlineData(FormFillMode.Partial, "text", "name", "", "src", false)]
    [InlineData(FormFillMode.Partial, "text", "DDLS_city", "", "", false)]
    public void PartialFillRules(FormFillMode mode, string type, string key, string selected, string source, bool expected)
        => Assert.Equal(expected, PartialFill.ShouldFill(mode, type, key, selected, source));

    [Fact]
    public void DayPickerAndFillStatus()
    {
        // Last with ["a", "b"] still gives "a"; one day gives that day; no days give null.
        Assert.Equal("a", CalendarDayPicker.Pick(["a", "b"], CalendarScanMode.Last));
        Assert.Equal("a", CalendarDayPicker.Pick(["a"], CalendarScanMode.BestSlot));
        Assert.Null(CalendarDayPicker.Pick(Array.Empty<string>(), CalendarScanMode.BestSlot));
        Assert.Equal(FillStatusPlanner.OtpPlan, FillStatusPlanner.Decide(false, true, false));
        // Once the OTP notice was shown, the plan is plain Partial rather than PartialOtpPlan.
        Assert.Equal(FillStatusPlanner.Partial, FillStatusPlanner.Decide(true, true, true));
        Assert.Equal(FillStatusPlanner.Plain, FillStatusPlanner.Decide(false, false, false));
    }
}
