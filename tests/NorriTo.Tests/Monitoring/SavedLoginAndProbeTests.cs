using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class SavedLoginAndProbeTests
{
    /// <summary>
    /// The saved and portal emails are compared trimmed and without regard to case.
    /// </summary>
    [Fact]
    public void TheSavedLoginIsUsableWhenItMatchesThePortal()
        => Assert.Equal(SavedLoginVerdict.Ok, SavedLoginCheck.Decide(true, true, " Ana@Example.com", "pw", "ana@example.com "));

    /// <summary>
    /// A missing file beats every other fault, and an unreadable one beats blank fields. A
    /// whitespace password is accepted, and a blank portal account never counts as a different
    /// account.
    /// </summary>
    [Theory]
    [InlineData(false, true, "a@b.c", "pw", null, SavedLoginVerdict.Missing)]
    [InlineData(true, false, "a@b.c", "pw", null, SavedLoginVerdict.Unusable)]
    [InlineData(true, true, " ", "pw", null, SavedLoginVerdict.Unusable)]
    [InlineData(true, true, "a@b.c", "", null, SavedLoginVerdict.Unusable)]
    [InlineData(true, true, "a@b.c", " ", null, SavedLoginVerdict.Ok)]
    [InlineData(true, true, "a@b.c", "pw", "other@b.c", SavedLoginVerdict.DifferentAccount)]
    [InlineData(true, true, "a@b.c", "pw", "  ", SavedLoginVerdict.Ok)]
    public void SavedLoginRules(bool exists, bool readable, string? email, string? password, string? portal, SavedLoginVerdict expected)
        => Assert.Equal(expected, SavedLoginCheck.Decide(exists, readable, email, password, portal));

    [Fact]
    public async Task TheProbeIsOnlineAgainstTheServiceAndOfflineOnAClosedPort()
    {
        await using var server = await StandIn.StartAsync();
        using var http = new HttpClient();

        Assert.True(await ConnectivityProbe.IsOnlineAsync(http, server.BaseUrl + "/"));
        // A closed port reports offline rather than throwing.
        Assert.False(await ConnectivityProbe.IsOnlineAsync(http, StandIn.ClosedPortUrl()));
    }
}
