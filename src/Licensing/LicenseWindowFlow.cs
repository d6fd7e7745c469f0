/*
 * Routes one visit to the license window and builds the account panel's render model from a
 * license snapshot. Start picks the first step, Buy and AfterSignIn the steps that follow, and
 * Account the flags and resource keys for the panel. A revoked status leads to the account step
 * and hides the buy button and the mismatch notice.
 */
namespace NorriTo.Licensing;

/// <summary>
/// Маршрут одного захода в окно лицензии и вид панели учётки.
/// </summary>
public static class LicenseWindowFlow
{
    /// <summary>
    /// Only the exact start value is matched: ActivateKnownEmail with an invalid prefill e-mail or
    /// a signed-in user falls through to Account, not to Buy, while Activate by an anonymous user
    /// goes through Buy to SignInThenPlans.
    /// </summary>
    public static LicenseWindowStep Start(LicenseWindowStart start, LicenseStatus status, bool prefillEmailValid)
    {
        return start switch
        {
            LicenseWindowStart.ActivateKnownEmail when status == LicenseStatus.Anonymous
                && prefillEmailValid
                => LicenseWindowStep.SignInAndSendCode,
            LicenseWindowStart.Activate when status != LicenseStatus.Revoked => Buy(status),
            _ => LicenseWindowStep.Account,
        };
    }

    public static LicenseWindowStep Buy(LicenseStatus status)
    {
        return status == LicenseStatus.Anonymous
            ? LicenseWindowStep.SignInThenPlans
            : LicenseWindowStep.Plans;
    }

    /// <summary>
    /// An active pass wins over continuing to plans, so a Warn user with a pass and continueToPlans
    /// set gets AccountRestored.
    /// </summary>
    public static LicenseWindowStep AfterSignIn(bool hasActivePass, LicenseStatus status, bool continueToPlans)
    {
        if (hasActivePass && status != LicenseStatus.Revoked) return LicenseWindowStep.AccountRestored;
        if (continueToPlans && status != LicenseStatus.Revoked) return LicenseWindowStep.Plans;
        return LicenseWindowStep.Account;
    }

    public static LicenseAccountView Account(LicenseSnapshot snapshot)
    {
        bool signedIn = snapshot.Status != LicenseStatus.Anonymous;
        string planKey = snapshot.IsComplete ? "license.plan.complete" : "license.plan.free";

        // A suspect clock shows the note even for statuses outside this list.
        bool note =
            snapshot.Status is LicenseStatus.Anonymous
                or LicenseStatus.Clear or LicenseStatus.Warn or LicenseStatus.Degraded
            || snapshot.ClockSuspect;

        string buyKey = snapshot.IsComplete ? "license.button.extend" : "license.button.buy";
        bool buyVisible = snapshot.Status != LicenseStatus.Revoked;
        bool mismatch = snapshot.PortalAccountMismatch && snapshot.Status != LicenseStatus.Revoked;
        bool rebind = LicensePresentation.ShowRebindButton(snapshot);

        return new LicenseAccountView(signedIn, planKey, note, buyKey, buyVisible, mismatch, rebind);
    }

    /// <summary>Ключ ресурса для дней: 1 — один день, 0 — сегодня, иначе — прочее.</summary>
    public static string DaysKey(int days) => days switch
    {
        1 => "license.days.one",
        0 => "license.days.today",
        _ => "license.days.other"
    };
}

/// <summary>Render model for the licencing account panel.</summary>
public sealed record LicenseAccountView(
    bool SignedIn,
    string PlanKey,
    bool ShowNote,
    string BuyKey,
    bool BuyVisible,
    bool ShowMismatch,
    bool ShowRebind);
