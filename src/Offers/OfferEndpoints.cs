namespace NorriTo.Offers;

public static class OfferEndpoints
{
    public const string ProductionUrl = "https://norrito.com/app/oferta.json";

    public const string OverrideEnvironmentVariable = "NORRITO_OFFER_URL";

    /// <summary>
    /// The value of OverrideEnvironmentVariable when it is set and not blank, else the production URL.
    /// </summary>
    public static string Url =>
        Environment.GetEnvironmentVariable(OverrideEnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : ProductionUrl;
}
