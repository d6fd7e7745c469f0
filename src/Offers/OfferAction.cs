namespace NorriTo.Offers;

/// <summary>What an offer's button does: open the licence window, or an address on the site.</summary>
public enum OfferAction
{
    License,
    Url,
}
