namespace NorriTo.Licensing;

/// <summary>Why a licensing call failed; None when it did not.</summary>
public enum LicenseError
{
    None,
    ServerUnavailable,
    InvalidRequest,
    InvalidCode,
    RateLimited,
    Revoked,
    PrenotamiMismatch,
    DeviceLimit,
    DeviceNotBound,
    InvalidToken,
    PaymentsUnavailable,
    NotFound,
    RefundWindowClosed,
    RebindTooSoon,
    NotSignedIn,
    InvalidResponse,
    Unknown,
}

/// <summary>The effective plan.</summary>
public enum LicensePlan
{
    Free,
    Complete,
}

/// <summary>Why the plan is what it is.</summary>
public enum LicenseStatus
{
    Anonymous,
    Clear,
    Warn,
    Degraded,
    Revoked,
    OfflineGrace,
    Complete,
    ServerUnavailable,
    Expired,
    ManualReviewRequired,
    Unlicensed,
    Trial,
}

/// <summary>The state of a purchase as the poll reports it.</summary>
public enum PurchaseState
{
    /// <summary>Not paid yet: polling goes on.</summary>
    Pending,
    Paid,
    Delivered,
    Expired,
    Failed,
}

/// <summary>What the purchase poll does next.</summary>
public enum PollAction
{
    Continue,
    ContinuePaid,
    Delivered,
    Expired,
    Failed,
    Error,
}

/// <summary>The colour family of the licence badge.</summary>
public enum BadgeTone
{
    Neutral,
    Registered,
    Warning,
    Revoked,
}

/// <summary>Which days line the licence card shows.</summary>
public enum LicenseCardDaysKind
{
    None,
    SignIn,
    Count,
    Today,
    Expired,
    NoPass,
}

/// <summary>A feature gated on the plan.</summary>
public enum AppFeature
{
    FormFill,
    Attachments,
    OtpTurbo,
    OtpAutoFill,
    CalendarBestSlot,
    OneClickBooking,
}

/// <summary>How much of a form a run fills.</summary>
public enum FormFillMode
{
    Full,
    Partial,
}

/// <summary>Which calendar day a scan takes.</summary>
public enum CalendarScanMode
{
    BestSlot,
    FirstAvailableDay,
    Last,
}

/// <summary>Which saved-login dialog follows a manual login.</summary>
public enum CredentialsPromptCase
{
    None,
    Save,
    UpdatePassword,
    ReplaceAccount,
}

/// <summary>The panel the licence window shows.</summary>
public enum LicenseWindowStep
{
    Account,
    AccountRestored,
    Plans,
    SignInThenPlans,
    SignInAndSendCode,
}

/// <summary>How the licence window was opened.</summary>
public enum LicenseWindowStart
{
    Activate,
    ActivateKnownEmail,
}
