namespace NorriTo.Portal;

/// <summary>Booking pages are left out of the plain page retry: a form must not be reloaded under the user.</summary>
public static class BookingNavigationRetry
{
    /// <summary>Whether the address is a portal booking page (<c>/Services/Booking/…</c>).</summary>
    public static bool IsBookingPage(Uri uri) => PortalUrls.BookingRemainder(uri) is not null;
}
