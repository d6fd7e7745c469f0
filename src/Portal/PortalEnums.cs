namespace NorriTo.Portal;

/// <summary>Which portal screen is showing.</summary>
public enum PortalScreen
{
    Other,
    Challenge,
    Booking,
    Calendar,
    LoginUnread,
    Login,
    Authenticated,
}

/// <summary>A toolbar button the screen routing shows or hides.</summary>
public enum ActionButton
{
    AutoLogin,
    ContinueLogin,
    FillForm,
    Otp,
    FindNextAvailability,
    FindBestDay,
}

/// <summary>Which page a preloaded item serves.</summary>
public enum PreloadGroup
{
    Form,
    Calendar,
}

/// <summary>How much of a preload walk was stored.</summary>
public enum PreloadOutcome
{
    Nothing,
    Partial,
    Complete,
}
