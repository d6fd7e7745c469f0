using System;
using System.Text.RegularExpressions;

namespace NorriTo.Portal
{
    // Reservation identity carried by the portal's own confirmation URL: the
    // path /ReservationDetail/Index/<id>, on a portal host. A confirmation
    // additionally carries `isBooking=true` in its query.
    public static class ReservationUrls
    {
        public const string DetailPrefix = "/ReservationDetail/Index/";

        // Only URL-safe characters are accepted, which keeps the value safe to
        // use in a file name.
        private static readonly Regex IdPattern =
            new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

        // The reservation id a confirmation page names, or null.
        public static string? ConfirmedBookingId(Uri? uri)
        {
            if (!IsBookingFlag(uri)) return null;
            return ReservationId(uri);
        }

        // The reservation id a portal URL carries, or null. No `isBooking` gate.
        public static string? ReservationId(Uri? uri)
        {
            // The host check comes first and also rejects null, which makes the following
            // dereference safe.
            if (!PortalUrls.IsPortalHost(uri)) return null;
            var path = uri!.AbsolutePath;
            if (!path.StartsWith(DetailPrefix, StringComparison.OrdinalIgnoreCase)) return null;

            // A trailing slash is dropped. Extra path segments keep a '/' and fail the pattern, so
            // ".../Index/abc/def" gives null.
            var rest = path[DetailPrefix.Length..].TrimEnd('/');
            return IdPattern.IsMatch(rest) ? rest : null;
        }

        // A submission's redirect URL, commonly relative, is resolved against
        // the portal first, then read like any other portal URL.
        public static string? ReservationIdFromSubmission(string? url, Uri? portalBase)
        {
            if (portalBase is null || string.IsNullOrWhiteSpace(url)) return null;
            // An absolute url is taken as it stands; the host check in ReservationId still
            // applies.
            if (!Uri.TryCreate(portalBase, url, out var uri)) return null;
            return ReservationId(uri);
        }

        // Whether the URL carries `isBooking=true` in its query. Parses the
        // query by hand, unescaping each key and value.
        private static bool IsBookingFlag(Uri? uri)
        {
            if (uri is null || !uri.IsAbsoluteUri) return false;
            // A key without '=' gets an empty value, so a bare "isBooking" does not count as true.
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                var val = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
                if (key.Equals("isBooking", StringComparison.OrdinalIgnoreCase)
                    && val.Equals("true", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
