using System.Globalization;
using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class LicensePresentationTests
{
    private static readonly TimeZoneInfo Rome = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");
    /// <summary>
    /// At +01:00, the Rome offset in December.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.FromHours(1));

    private static LicenseSnapshot Complete(DateTimeOffset? expiry) =>
        new(LicensePlan.Complete, expiry, LicenseStatus.Complete, Now);

    [Fact]
    public void ARunningPassShowsItsBadgeDaysAndExtension()
    {
        var snapshot = Complete(Now.AddDays(10));

        var badge = LicensePresentation.Badge(snapshot, Now, Rome);

        Assert.Equal(new LicenseBadgeInfo("license.registered", "license.tip.complete", BadgeTone.Registered, false, 10), badge);
        Assert.Equal(10, LicensePresentation.DaysRemaining(snapshot.PassExpiresAt, Now, Rome));
        // Ten days left plus 30 is 40 days from 13 December 2026: 22 January 2027, written
        // day/month/year by it-IT.
        Assert.Equal("22/01/2027", LicensePresentation.ResultingDateText(snapshot, 30, Now, CultureInfo.GetCultureInfo("it-IT"), Rome));
        // A lapsed pass gives no resulting date text.
        Assert.Null(LicensePresentation.ResultingDateText(Complete(Now.AddDays(-1)), 30, Now, CultureInfo.InvariantCulture, Rome));
        Assert.Equal("license.error.deviceLimit", LicensePresentation.ErrorKey(LicenseError.DeviceLimit));
        Assert.True(LicensePresentation.IsValidEmail(" ana@example.com "));
        // A domain without a dot is rejected; surrounding spaces are not.
        Assert.False(LicensePresentation.IsValidEmail("ana@example"));
        // Six digits in two groups of three with a hyphen pass; seven plain digits fail.
        Assert.True(LicensePresentation.IsValidCode("123-456"));
        Assert.False(LicensePresentation.IsValidCode("1234567"));
    }

    [Fact]
    public void BadgePrecedence()
    {
        string Tip(LicenseSnapshot s) => LicensePresentation.Badge(s, Now, Rome).TooltipKey;

        // A mismatch outranks a running pass, and the hint decides which mismatch key.
        Assert.Equal("license.tip.mismatch", Tip(Complete(Now.AddDays(3)) with { PortalAccountMismatch = true, BoundAccountHint = "a***@x.com" }));
        Assert.Equal("license.tip.mismatchNoHint", Tip(Complete(null) with { PortalAccountMismatch = true }));
        // Revoked outranks a mismatch.
        Assert.Equal("license.tip.revoked", Tip(Complete(null) with { Status = LicenseStatus.Revoked, PortalAccountMismatch = true }));
        Assert.Equal("license.tip.offline", Tip(Complete(null) with { Status = LicenseStatus.OfflineGrace }));
        // A pass that ends later the same day gets its own tip.
        Assert.Equal("license.tip.completeToday", Tip(Complete(Now.AddHours(5))));
        Assert.Equal("license.tip.unavailable", Tip(LicenseSnapshot.Anonymous with { Status = LicenseStatus.ServerUnavailable }));
        Assert.Equal("license.tip.anonymous", Tip(LicenseSnapshot.Anonymous));
        // A suspect clock shows its tip over the plain status.
        Assert.Equal("license.tip.clock", Tip(LicenseSnapshot.Anonymous with { Status = LicenseStatus.Clear, ClockSuspect = true }));
        // Complete status without a complete plan falls to the free badge.
        Assert.Equal("license.tip.free", Tip(new LicenseSnapshot(LicensePlan.Free, null, LicenseStatus.Complete, Now)));
    }

    [Fact]
    public void DaysAreCalendarDatesAcrossADaylightSavingChange()
    {
        // Saturday 23:00 to Monday 00:30 in Rome spans the end of summer time: 25.5 hours, two dates.
        var now = new DateTimeOffset(2026, 10, 24, 23, 0, 0, TimeSpan.FromHours(2));
        var expiry = new DateTimeOffset(2026, 10, 26, 0, 30, 0, TimeSpan.FromHours(1));

        // Dates 24 to 26 October count as 2 days, although 25.5 hours would make one whole day.
        Assert.Equal(2, LicensePresentation.DaysRemaining(expiry, now, Rome));
        // An expiry already past gives 0, never a negative count.
        Assert.Equal(0, LicensePresentation.DaysRemaining(now.AddHours(-1), now, Rome));
    }

    [Fact]
    public void ResultingEndExtendsARunningPassAndRestartsALapsedOne()
    {
        var now = new DateTimeOffset(2026, 10, 1, 9, 0, 0, TimeSpan.FromHours(2));
        var running = new DateTimeOffset(2026, 10, 10, 10, 0, 0, TimeSpan.FromHours(2));

        // The wall time stays 10:00 although the offset moves from +2 to +1.
        Assert.Equal(new DateTimeOffset(2026, 11, 9, 10, 0, 0, TimeSpan.FromHours(1)), LicensePresentation.ResultingEnd(running, 30, now, Rome));
        // A pass that lapsed three days ago restarts from now: 1 October 09:00 plus 30 days is 31
        // October 09:00, at +1 after the change.
        Assert.Equal(new DateTimeOffset(2026, 10, 31, 9, 0, 0, TimeSpan.FromHours(1)), LicensePresentation.ResultingEnd(now.AddDays(-3), 30, now, Rome));
    }

    [Fact]
    public void ErrorKeysAndRebindKeys()
    {
        // No error still maps to the unknown text.
        Assert.Equal("license.error.unknown", LicensePresentation.ErrorKey(LicenseError.None));
        Assert.Equal("license.error.invalidResponse", LicensePresentation.ErrorKey(LicenseError.InvalidResponse));
        Assert.Equal("license.rebind.error.invalidCode", LicensePresentation.RebindErrorKey(LicenseError.InvalidCode));
        Assert.Equal("license.rebind.error.tooSoon", LicensePresentation.RebindErrorKey(LicenseError.RebindTooSoon));
        // Without a date to show, the rebind-too-soon text falls back to the general error key.
        Assert.Equal("license.error.rebindTooSoon", LicensePresentation.RebindErrorKey(LicenseError.RebindTooSoon, hasDate: false));
        // Revoked has no rebind-specific key and uses the general one.
        Assert.Equal("license.error.revoked", LicensePresentation.RebindErrorKey(LicenseError.Revoked));
    }

    [Fact]
    public void ThePurchasePollStopsOnTerminalStatesAndRepeatedFailures()
    {
        // The result counts as a success only when no error is given.
        PollDecision Poll(PurchaseState? state, int failures = 0, LicenseError error = LicenseError.None, int? retryAfter = null) =>
            LicensePresentation.DecidePoll(new PurchasePollResult(error == LicenseError.None, error, state, null, retryAfter), failures);

        // A pending purchase waits the server's 7 seconds and resets the failure count to 0.
        Assert.Equal(new PollDecision(PollAction.Continue, TimeSpan.FromSeconds(7), 0, LicenseError.None), Poll(PurchaseState.Pending, retryAfter: 7));
        Assert.Equal(PollAction.ContinuePaid, Poll(PurchaseState.Paid).Action);
        // Delivered ends the poll whatever the earlier failures.
        Assert.Equal(PollAction.Delivered, Poll(PurchaseState.Delivered, failures: 3).Action);
        Assert.Equal(PollAction.Expired, Poll(PurchaseState.Expired).Action);
        Assert.Equal(PollAction.Failed, Poll(PurchaseState.Failed).Action);
        // An unavailable server adds a failure (4 to 5) and retries after the default 4 seconds.
        Assert.Equal(new PollDecision(PollAction.Continue, TimeSpan.FromSeconds(4), 5, LicenseError.None), Poll(null, 4, LicenseError.ServerUnavailable));
        // After five failures an unknown error ends the poll with the count at 6.
        Assert.Equal(new PollDecision(PollAction.Error, TimeSpan.Zero, 6, LicenseError.Unknown), Poll(null, 5, LicenseError.Unknown));
        // An invalid code stops at once and reports a count of 0.
        Assert.Equal(new PollDecision(PollAction.Error, TimeSpan.Zero, 0, LicenseError.InvalidCode), Poll(null, 3, LicenseError.InvalidCode));
    }

    /// <summary>
    /// The hint is clamped to 3 to 60 seconds; none or 0 gives the default 4.
    /// </summary>
    [Theory]
    [InlineData(null, 4)]
    [InlineData(0, 4)]
    [InlineData(1, 3)]
    [InlineData(30, 30)]
    [InlineData(120, 60)]
    public void NextPollDelayClampsTheServerHint(int? retryAfter, int expectedSeconds)
        => Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), LicensePresentation.NextPollDelay(retryAfter));
}
