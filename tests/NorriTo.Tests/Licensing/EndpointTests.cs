using NorriTo.Licensing;
using NorriTo.Offers;
using NorriTo.Updates;

namespace NorriTo.Tests.Licensing;

/// <summary>Every endpoint and its override, in one class so no other test sees the variables set.</summary>
public class EndpointTests
{
    [Fact]
    public void EachEndpointIsProductionUnlessItsVariableIsSet()
    {
        // Each value is read on access, so setting a variable later changes what the next read
        // returns.
        Assert.Equal("https://api.norrito.example", LicenseEndpoints.BaseUrl);
        Assert.Equal("https://norrito.com/app/oferta.json", OfferEndpoints.Url);
        Assert.Equal("https://norrito.example/app/update.json", UpdateEndpoints.Url);
        Assert.False(UpdateEndpoints.IsOverridden);

        // The variables are process-wide; the finally block clears them even when an assert fails.
        try
        {
            Environment.SetEnvironmentVariable(LicenseEndpoints.OverrideEnvironmentVariable, "http://127.0.0.1:5081/");
            Environment.SetEnvironmentVariable(OfferEndpoints.OverrideEnvironmentVariable, "http://127.0.0.1:5081/offer.json");
            Environment.SetEnvironmentVariable(UpdateEndpoints.OverrideEnvironmentVariable, "http://127.0.0.1:5081/update.json");

            // The trailing slash of the licence override is trimmed; the offer and update URLs are
            // kept as given.
            Assert.Equal("http://127.0.0.1:5081", LicenseEndpoints.BaseUrl);
            Assert.Equal("http://127.0.0.1:5081/offer.json", OfferEndpoints.Url);
            Assert.Equal("http://127.0.0.1:5081/update.json", UpdateEndpoints.Url);
            Assert.True(UpdateEndpoints.IsOverridden);

            // A whitespace-only override counts as unset.
            Environment.SetEnvironmentVariable(LicenseEndpoints.OverrideEnvironmentVariable, "  ");
            Assert.Equal(LicenseEndpoints.ProductionBaseUrl, LicenseEndpoints.BaseUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseEndpoints.OverrideEnvironmentVariable, null);
            Environment.SetEnvironmentVariable(OfferEndpoints.OverrideEnvironmentVariable, null);
            Environment.SetEnvironmentVariable(UpdateEndpoints.OverrideEnvironmentVariable, null);
        }
    }
}
