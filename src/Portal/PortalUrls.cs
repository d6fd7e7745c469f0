namespace NorriTo.Portal;

/// <summary>
/// Classifies the addresses of prenotami.esteri.it and iam.esteri.it.
/// </summary>
public static class PortalUrls
{
    public const string PortalHost = "prenotami.esteri.it";
    public const string IamHost = "iam.esteri.it";

    public const string BookingPrefix = "/Services/Booking/";

    public static bool IsPortalHost(Uri? uri) => uri is not null && uri.Host.Equals(PortalHost, StringComparison.OrdinalIgnoreCase);
    public static bool IsIamHost(Uri? uri) => uri is not null && uri.Host.Equals(IamHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>The portal's services list page.</summary>
    public static bool IsServicesPage(Uri? uri) => IsPortalHost(uri) && uri!.AbsolutePath.TrimEnd('/').Equals("/Services", StringComparison.OrdinalIgnoreCase);

    /// <summary>A log-off or log-out page on the portal.</summary>
    public static bool IsLogOff(Uri? uri) => IsPortalHost(uri) && (uri!.AbsolutePath.Contains("logoff", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.Contains("logout", StringComparison.OrdinalIgnoreCase));

    /// <summary>The iam sign-in entry page, where the credentials are typed.</summary>
    public static bool IsIamSignIn(Uri? uri) => IsIamHost(uri) && uri!.AbsolutePath.StartsWith("/signin", StringComparison.OrdinalIgnoreCase);

    /// <summary>The part of the path after `/Services/Booking/`, so the first segment is the service id.</summary>
    public static string? BookingRemainder(Uri? uri)
    {
        if (uri is null || !IsPortalHost(uri) || !uri.AbsolutePath.StartsWith(BookingPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = uri.AbsolutePath;
        return path[BookingPrefix.Length..];
    }

    /// <summary>The service id in `/Services/Booking/{id}/...`, or null when not on a booking page.</summary>
    public static string? BookingFirstSegment(Uri? uri)
    {
        var remainder = BookingRemainder(uri);
        return remainder is null ? null : remainder.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
    }

    public static Uri? Parse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
}
