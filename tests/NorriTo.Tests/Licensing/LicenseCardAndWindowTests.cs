using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class LicenseCardAndWindowTests
{
    /// <summary>
    /// Now is fixed in UTC, so day counts do not depend on the local zone.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);

    private static LicenseSnapshot Snapshot(LicenseStatus status, DateTimeOffset? expiry = null, LicensePlan plan = LicensePlan.Complete) =>
        new(plan, expiry, status, Now);

    [Fact]
    public void TheCardAndAccountPanelShowARunningPass()
    {
        var snapshot = Snapshot(LicenseStatus.Complete, Now.AddDays(12));

        // The email is trimmed for display.
        var card = LicenseCard.Build(snapshot, " ana@example.com ", Now, TimeZoneInfo.Utc);
        var account = LicenseWindowFlow.Account(snapshot);

        Assert.Equal("license.card.plan.complete", card.PlanKey);
        // Twelve days take the plural "other" text key.
        Assert.Equal((LicenseCardDaysKind.Count, 12, "license.card.days.other"), (card.DaysKind, card.Days, card.DaysTextKey));
        // Twelve days left give 0.4, yet 45 days give 0.5 and 200 give 1, so progress is capped
        // and not scaled on one fixed length.
        Assert.Equal(0.4, card.Progress!.Value, 6);
        Assert.Equal("ana@example.com", card.EmailDisplay);
        Assert.Equal(new LicenseAccountView(true, "license.plan.complete", false, "license.button.extend", true, false, false), account);
    }

    [Fact]
    public void DaysKindsAndTheProgressBar()
    {
        LicenseCardModel Card(LicenseSnapshot s, string? email = "a@b.co") => LicenseCard.Build(s, email, Now, TimeZoneInfo.Utc);

        Assert.Equal(LicenseCardDaysKind.SignIn, Card(LicenseSnapshot.Anonymous).DaysKind);
        // An anonymous snapshot drops the email even though one is passed.
        Assert.Null(Card(LicenseSnapshot.Anonymous).Email);
        // A revoked pass shows no day count although its expiry is ahead.
        Assert.Equal(LicenseCardDaysKind.None, Card(Snapshot(LicenseStatus.Revoked, Now.AddDays(5))).DaysKind);
        // An expiry three hours ahead is Today, not one day.
        Assert.Equal(LicenseCardDaysKind.Today, Card(Snapshot(LicenseStatus.Complete, Now.AddHours(3))).DaysKind);
        Assert.Equal(LicenseCardDaysKind.Expired, Card(Snapshot(LicenseStatus.Clear, Now.AddDays(-1))).DaysKind);
        // A free plan with no expiry has no pass to count.
        Assert.Equal(LicenseCardDaysKind.NoPass, Card(Snapshot(LicenseStatus.Clear, plan: LicensePlan.Free)).DaysKind);
        Assert.True(Card(Snapshot(LicenseStatus.Clear, plan: LicensePlan.Free), email: null).EmailMissing);
        Assert.Equal(0.5, Card(Snapshot(LicenseStatus.Complete, Now.AddDays(45))).Progress);
        Assert.Equal(1, Card(Snapshot(LicenseStatus.Complete, Now.AddDays(200))).Progress);
        Assert.Equal("license.card.plan.mismatch", Card(Snapshot(LicenseStatus.Complete) with { PortalAccountMismatch = true }).PlanKey);
    }

    [Fact]
    public void ShortenEmailKeepsBothEnds()
    {
        Assert.Equal("short@example.com", LicenseCard.ShortenEmail("short@example.com"));
        // With 28 characters the local part is cut to "a.very.long.loc" plus the ellipsis and the
        // 12-character domain is kept: 15 + 1 + 12 = 28.
        Assert.Equal("a.very.long.loc…@example.com", LicenseCard.ShortenEmail("a.very.long.local.part.name@example.com", 28));
        // When the domain cannot fit, the whole address is cut to 9 characters plus the ellipsis.
        Assert.Equal("abcdefghi…", LicenseCard.ShortenEmail("abcdefghijklmnop@averyveryverylongdomain.example", 10));
    }

    [Fact]
    public void TheWindowRoutes()
    {
        // The third argument decides whether a known email goes straight to sending a code or to
        // the account view.
        Assert.Equal(LicenseWindowStep.SignInAndSendCode, LicenseWindowFlow.Start(LicenseWindowStart.ActivateKnownEmail, LicenseStatus.Anonymous, true));
        Assert.Equal(LicenseWindowStep.Account, LicenseWindowFlow.Start(LicenseWindowStart.ActivateKnownEmail, LicenseStatus.Anonymous, false));
        Assert.Equal(LicenseWindowStep.SignInThenPlans, LicenseWindowFlow.Start(LicenseWindowStart.Activate, LicenseStatus.Anonymous, false));
        Assert.Equal(LicenseWindowStep.Plans, LicenseWindowFlow.Buy(LicenseStatus.Clear));
        // A revoked licence opens the account view whatever the start.
        Assert.Equal(LicenseWindowStep.Account, LicenseWindowFlow.Start(LicenseWindowStart.Activate, LicenseStatus.Revoked, true));
        Assert.Equal(LicenseWindowStep.AccountRestored, LicenseWindowFlow.AfterSignIn(true, LicenseStatus.Clear, true));
        Assert.Equal(LicenseWindowStep.Plans, LicenseWindowFlow.AfterSignIn(false, LicenseStatus.Clear, true));
        Assert.Equal(LicenseWindowStep.Account, LicenseWindowFlow.AfterSignIn(true, LicenseStatus.Revoked, true));
    }
}
