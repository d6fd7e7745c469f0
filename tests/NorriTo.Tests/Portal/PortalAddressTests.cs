using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class PortalAddressTests
{
    private static Uri U(string text) => new(text);

    [Fact]
    public void PortalAddressesAreReadAndRetriedOnlyWhereSafe()
    {
        var booking = U("https://prenotami.esteri.it/Services/Booking/4996/step");

        Assert.Equal("4996", PortalUrls.BookingFirstSegment(booking));
        Assert.True(PortalUrls.IsServicesPage(U("https://PRENOTAMI.esteri.it/Services/")));
        Assert.True(PortalUrls.IsIamSignIn(U("https://iam.esteri.it/signin/x")));
        Assert.Equal("AB-12", ReservationUrls.ConfirmedBookingId(U("https://prenotami.esteri.it/ReservationDetail/Index/AB-12?isBooking=true")));
        Assert.True(PortalPageRetry.IsEligible(U("https://prenotami.esteri.it/Services"), isPost: false));
        // A booking step address is not eligible for retry, while the services list is.
        Assert.False(PortalPageRetry.IsEligible(booking, isPost: false));
        // The first retry waits 2 s.
        Assert.Equal(TimeSpan.FromSeconds(2), PortalPageRetry.Delay(0));
    }

    [Fact]
    public void UrlRules()
    {
        Assert.Null(PortalUrls.BookingFirstSegment(U("https://prenotami.esteri.it/Services")));
        // A trailing slash after Booking gives an empty segment, not null, so callers must tell ""
        // apart from "not a booking address".
        Assert.Equal("", PortalUrls.BookingFirstSegment(U("https://prenotami.esteri.it/Services/Booking/")));
        Assert.True(PortalUrls.IsLogOff(U("https://prenotami.esteri.it/Home/Logout")));
        // The host must match exactly; a longer host that starts with the portal name is rejected.
        Assert.False(PortalUrls.IsPortalHost(U("https://prenotami.esteri.it.evil.test/")));
        Assert.Null(PortalUrls.Parse("not a url"));
    }

    [Fact]
    public void ReservationRules()
    {
        var portal = U("https://prenotami.esteri.it/");

        // The id counts as confirmed only when isBooking is present with the value true; a bare
        // flag or no flag gives null.
        Assert.Null(ReservationUrls.ConfirmedBookingId(U("https://prenotami.esteri.it/ReservationDetail/Index/AB-12")));
        Assert.Null(ReservationUrls.ConfirmedBookingId(U("https://prenotami.esteri.it/ReservationDetail/Index/AB-12?isBooking")));
        // The value is matched without regard to case, and a trailing slash and other query
        // parameters are allowed.
        Assert.Equal("AB-12", ReservationUrls.ConfirmedBookingId(U("https://prenotami.esteri.it/ReservationDetail/Index/AB-12/?x=1&isBooking=TRUE")));
        // The id must be one path segment with no space in it.
        Assert.Null(ReservationUrls.ReservationId(U("https://prenotami.esteri.it/ReservationDetail/Index/a/b")));
        Assert.Null(ReservationUrls.ReservationId(U("https://prenotami.esteri.it/ReservationDetail/Index/a%20b")));
        Assert.Null(ReservationUrls.ReservationId(U("https://evil.test/ReservationDetail/Index/AB")));
        // A relative submission target is resolved against the portal address; an absolute address
        // on another host is refused.
        Assert.Equal("XY_9", ReservationUrls.ReservationIdFromSubmission("/ReservationDetail/Index/XY_9", portal));
        Assert.Null(ReservationUrls.ReservationIdFromSubmission("https://evil.test/ReservationDetail/Index/XY", portal));
        Assert.Null(ReservationUrls.ReservationIdFromSubmission(" ", portal));
    }

    [Fact]
    public void RetryRules()
    {
        // Retry is limited to non-POST requests over https to the portal host, and excludes
        // log-off and pingid paths.
        Assert.False(PortalPageRetry.IsEligible(U("https://prenotami.esteri.it/Services"), isPost: true));
        Assert.False(PortalPageRetry.IsEligible(U("http://prenotami.esteri.it/Services"), isPost: false));
        Assert.False(PortalPageRetry.IsEligible(U("https://prenotami.esteri.it/Home/Logoff"), isPost: false));
        Assert.False(PortalPageRetry.IsEligible(U("https://prenotami.esteri.it/pingid/"), isPost: false));
        Assert.False(PortalPageRetry.IsEligible(U("https://iam.esteri.it/Services"), isPost: false));

        // A 503 counts as a failure and a 404 does not; with the second flag set even a 503 is not
        // a failure, and with the first flag false a zero status is one.
        Assert.True(PortalPageRetry.IsFailure(true, false, 503));
        Assert.True(PortalPageRetry.IsFailure(false, false, 0));
        Assert.False(PortalPageRetry.IsFailure(true, false, 0));
        Assert.False(PortalPageRetry.IsFailure(false, true, 503));
        Assert.False(PortalPageRetry.IsFailure(true, false, 404));
        // Past MaxAttempts the delay stays capped at 20 s.
        Assert.Equal(TimeSpan.FromSeconds(20), PortalPageRetry.Delay(PortalPageRetry.MaxAttempts + 3));
    }
}
