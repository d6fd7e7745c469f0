namespace NorriTo.Telemetry;

/// <summary>How sending a support report ended.</summary>
public enum ReportSendOutcome
{
    Ok,
    Rejected,
    Failed,
    Cancelled,
}

/// <summary>How one install-ping run ended.</summary>
public enum InstallPingOutcome
{
    Sent,
    NotDue,
    Disabled,
    Rejected,
    Retry,
}

/// <summary>A usage signal; its lower-cased name is what the journal stores.</summary>
public enum UsageKind
{
    Open,
    Form,
    Submit,
    Booking,
}
