namespace NorriTo.Offers;

public static class OfferEndpoints
{
    public const string ProductionUrl = "https://norrito.com/app/oferta.json";

    public const string OverrideEnvironmentVariable = "NORRITO_OFFER_URL";

    /// <summary>
    /// Always the production URL; OverrideEnvironmentVariable is not read here.
    /// </summary>
    public static string Url => ProductionUrl;
}
