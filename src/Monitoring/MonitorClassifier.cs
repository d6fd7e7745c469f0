namespace NorriTo.Monitoring;

/// <summary>
/// One observed page: its address and what was seen on it.
/// </summary>
public sealed record MonitorSnapshot(
    string Host,
    string Path,
    bool HasBookingForm,
    bool HasLoginFields,
    bool HasChallenge,
    bool LoggedIn);

public static class MonitorClassifier
{
    private const string PortalHost = "prenotami.esteri.it";
    private const string IamHost = "iam.esteri.it";

    /// <summary>
    /// Classification order is load-bearing. The form and anti-bot checks run
    /// first because a challenge page can still contain form-shaped fields and
    /// must never be read as a slot. The host check is deliberately not a
    /// substring match: only prenotami.esteri.it may answer as the portal.
    /// </summary>
    public static MonitorPageClass Classify(MonitorSnapshot s)
    {
        // Host and path are normalized before any comparison. For example, " Prenotami.Esteri.it "
        // becomes the portal host, and "Services/" becomes "/Services".
        var host = s.Host.Trim().ToLowerInvariant();
        var path = "/" + s.Path.Trim().Trim('/');

        // A booking form counts as a slot only on the exact portal host and with no challenge on the
        // page. Form-shaped fields anywhere else fall through to the checks below.
        if (s.HasBookingForm && !s.HasChallenge && host == PortalHost) return MonitorPageClass.Form;
        // A challenge host wins over login fields, unlike the content-based challenge test on the
        // next check.
        if (host.Contains("perfdrive", System.StringComparison.Ordinal)
            || host.Contains("challenges.cloudflare", System.StringComparison.Ordinal))
            return MonitorPageClass.Challenge;
        // A challenge page that also shows login fields is handled as a login page.
        if (s.HasChallenge && !s.HasLoginFields) return MonitorPageClass.Challenge;
        if (host == IamHost || s.HasLoginFields
            || (host == PortalHost && path.Contains("login", System.StringComparison.OrdinalIgnoreCase)))
            return MonitorPageClass.Login;

        // The portal's apex, `/`, and `/Home` are not slot pages. Signed out,
        // both are pre-login surfaces: route them to the login flow.
        if (host == PortalHost && !s.LoggedIn && !s.HasBookingForm
            && (path == "/" || path.StartsWith("/Home", System.StringComparison.OrdinalIgnoreCase)))
            return MonitorPageClass.Login;
        // A signed-in services page is read as no slots. The same page while signed out is
        // classified as Other.
        if (host == PortalHost && s.LoggedIn && path.Equals("/Services", System.StringComparison.OrdinalIgnoreCase))
            return MonitorPageClass.NoSlots;

        return MonitorPageClass.Other;
    }
}
