namespace NorriTo.Telemetry;

public static class ReportCategories
{
    public const string Refund = "refund";

    /// <summary>
    /// These are the only category keys offered for support reports.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "error", "monitor", "login", "license", "payment", "form", "refund", "other",
    ];
}
