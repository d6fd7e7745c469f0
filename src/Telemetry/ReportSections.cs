namespace NorriTo.Telemetry;

public static class ReportSections
{
    /// <summary>The narrative (relato.txt), always packed.</summary>
    public const string Report = "report";

    public const string Logs = "logs";

    public const string System = "system";

    public const string Settings = "settings";

    public const string Portal = "portal";

    public const string Screenshot = "screenshot";

    /// <summary>
    /// Lists every section constant; a section added above must also be added here to be listed.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Report, Logs, System, Settings, Portal, Screenshot];
}
