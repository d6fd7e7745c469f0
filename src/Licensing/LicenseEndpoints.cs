namespace NorriTo.Licensing;

/// <summary>
/// Where the licensing server lives (no trailing slash): the production one unless overridden.
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>The production base URL of the licensing API.</summary>
    public const string ProductionBaseUrl = "https://api.norrito.example";
    /// <summary>
    /// When set and not blank, BaseUrl below gives its value instead of the production URL.
    /// </summary>
    public const string OverrideEnvironmentVariable = "NORRITO_LICENSE_URL";

    /// <summary>
    /// The override when set, else the production URL; callers append paths beginning with "/".
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable(OverrideEnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim().TrimEnd('/')
            : ProductionBaseUrl;
}
