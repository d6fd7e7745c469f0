namespace NorriTo.Telemetry;

public static class ReportSections
{
    public const string Logs = "logs";

    public const string System = "system";

    public const string Settings = "settings";

    public const string Portal = "portal";

    public const string Screenshot = "screenshot";

    /// <summary>
    /// Lists every section constant; a section added above must also be added here to be listed.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Logs, System, Settings, Portal, Screenshot];
}

/// <summary>Pre-filled refund request data. The email is nullable: with an expired pass the customer still asks for a refund typing it by hand.</summary>
public sealed record RefundRequestInfo(string? Email, DateTimeOffset? PassExpiresAt, UsageSummary Usage);
