namespace NorriTo.Licensing;

/// <summary>
/// Where the licensing server lives. The base URL is the production one (no trailing slash).
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>The production base URL of the licensing API.</summary>
    public const string ProductionBaseUrl = "https://api.norrito.example";
    /// <summary>
    /// The name is defined here, but BaseUrl below does not read it.
    /// </summary>
    public const string OverrideEnvironmentVariable = "NORRITO_LICENSE_URL";

    /// <summary>
    /// Always the production URL; callers append paths beginning with "/".
    /// </summary>
    public static string BaseUrl => ProductionBaseUrl;
}
