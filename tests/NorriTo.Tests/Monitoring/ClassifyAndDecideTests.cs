using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class ClassifyAndDecideTests
{
    /// <summary>
    /// Argument order matches MonitorSnapshot and the InlineData columns below.
    /// </summary>
    private static MonitorSnapshot Page(string host, string path, bool form = false, bool login = false,
        bool challenge = false, bool loggedIn = false) => new(host, path, form, login, challenge, loggedIn);

    [Fact]
    public void ABookingFormOnThePortalIsAFind()
    {
        // The host is trimmed and matched without regard to case.
        var pageClass = MonitorClassifier.Classify(Page(" Prenotami.Esteri.it ", "Services/Booking/4996", form: true, loggedIn: true));

        Assert.Equal(MonitorPageClass.Form, pageClass);
        Assert.Equal(MonitorAction.Found, MonitorDecider.Decide(pageClass, TimeSpan.FromHours(1), justReLoggedIn: false));
    }

    /// <summary>
    /// Columns: host, path, form, login, challenge, loggedIn, expected.
    /// </summary>
    [Theory]
    // A form only counts on the portal's own host.
    [InlineData("prenotami.esteri.it.evil.example", "/Services", true, false, false, true, MonitorPageClass.Other)]
    // A challenge page with form-shaped fields is never a slot.
    [InlineData("prenotami.esteri.it", "/Services/Booking/4996", true, false, true, true, MonitorPageClass.Challenge)]
    // A challenge host wins over login fields; challenge content does not.
    [InlineData("validate.perfdrive.com", "/", false, true, false, false, MonitorPageClass.Challenge)]
    [InlineData("challenges.cloudflare.com", "/x", false, false, false, false, MonitorPageClass.Challenge)]
    [InlineData("prenotami.esteri.it", "/Services", false, true, true, true, MonitorPageClass.Login)]
    [InlineData("prenotami.esteri.it", "/Services", false, false, true, true, MonitorPageClass.Challenge)]
    [InlineData("iam.esteri.it", "/signin", false, false, false, false, MonitorPageClass.Login)]
    [InlineData("prenotami.esteri.it", "/Home/Login", false, false, false, true, MonitorPageClass.Login)]
    // Apex and /Home: login flow when signed out, nothing when signed in.
    [InlineData("prenotami.esteri.it", "/", false, false, false, false, MonitorPageClass.Login)]
    [InlineData("prenotami.esteri.it", "/Home/Index", false, false, false, false, MonitorPageClass.Login)]
    [InlineData("prenotami.esteri.it", "/", false, false, false, true, MonitorPageClass.Other)]
    // /Services is "no slots" only when signed in.
    [InlineData("prenotami.esteri.it", "/services/", false, false, false, true, MonitorPageClass.NoSlots)]
    [InlineData("prenotami.esteri.it", "/Services", false, false, false, false, MonitorPageClass.Other)]
    public void ClassificationFollowsItsOrder(string host, string path, bool form, bool login, bool challenge,
        bool loggedIn, MonitorPageClass expected)
        => Assert.Equal(expected, MonitorClassifier.Classify(Page(host, path, form, login, challenge, loggedIn)));

    /// <summary>
    /// Session age decides Other: at 5 minutes the session is refreshed, at 20 it is re-logged in.
    /// Just after a re-login, both Login and Other refresh instead, so re-logins never run back to
    /// back.
    /// </summary>
    [Theory]
    [InlineData(MonitorPageClass.NoSlots, 60, false, MonitorAction.Continue)]
    [InlineData(MonitorPageClass.Challenge, 60, false, MonitorAction.PauseChallenge)]
    [InlineData(MonitorPageClass.Login, 60, false, MonitorAction.ReLogin)]
    [InlineData(MonitorPageClass.Login, 60, true, MonitorAction.RefreshSession)]
    [InlineData(MonitorPageClass.Other, 5, false, MonitorAction.RefreshSession)]
    [InlineData(MonitorPageClass.Other, 60, true, MonitorAction.RefreshSession)]
    [InlineData(MonitorPageClass.Other, 20, false, MonitorAction.ReLogin)]
    public void EveryDeciderBranch(MonitorPageClass pageClass, int sessionMinutes, bool justReLoggedIn, MonitorAction expected)
        => Assert.Equal(expected, MonitorDecider.Decide(pageClass, TimeSpan.FromMinutes(sessionMinutes), justReLoggedIn));
}
