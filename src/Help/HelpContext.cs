namespace NorriTo.Help;

/// <summary>Where in the app help was asked for; each maps to one topic.</summary>
public enum HelpContext
{
    General,
    Login,
    SavedForms,
    Services,
    Form,
    AutoOtp,
    Calendar,
    Monitor,
    MonitorSetup,
    License,
    Troubleshooting,
}
