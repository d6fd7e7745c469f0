using System.Globalization;

namespace NorriTo.Monitoring;

/// <summary>
/// A normalized, self-contained description of one background HTTP fetch.
/// Carries enough evidence to classify the outcome without the raw body.
/// </summary>
public sealed record FetchReport(
    string State,          // ok | fetch-error | timeout
    int Status,            // 0 for network failures
    string Host,
    string Path,
    int BodyLength,
    string Title,
    string Excerpt,
    bool HasBookingForm,
    bool HasChallenge,
    long ElapsedMs = 0,
    string? DateHeader = null,
    string? Error = null);

public static class FetchClassifier
{
    /// <summary>
    /// The words a firewall block page uses, in the languages the portal's
    /// visitors meet.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BlockedPattern = new(
        @"access denied|acesso negado|acceso denegado|accès refusé|accesso negato|request blocked|radware|perfdrive|forbidden|blocked",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Words the generic "down / overloaded" pages use.
    private static readonly System.Text.RegularExpressions.Regex ErrorPagePattern = new(
        @"\berror\b|\berrore\b|\berreur\b|\berro\b|service unavailable|bad gateway|gateway time-?out|temporarily unavailable|servizio non disponibile|manutenzione|maintenance|server error",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A routed failure page (`/Error`, `/Error/GenericError`): its address is
    /// the whole signal.
    /// </summary>
    private static bool IsErrorPath(string? path)
        => path is not null && path.Contains("/Error", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Classify a fetch report into a coarse outcome. The order matters: the
    /// fetch state first, then block evidence (status, host or block words),
    /// then the HTTP status, then body evidence.
    /// </summary>
    public static FetchOutcomeKind Classify(FetchReport report)
    {
        // The fetch state is checked before any page evidence, because a timed-out or failed fetch
        // carries no usable status or body.
        if (report.State == "timeout") return FetchOutcomeKind.Timeout;
        if (report.State == "fetch-error") return FetchOutcomeKind.NetworkError;
        // Any unknown state is Inconclusive rather than Normal, so a new state value can never be
        // read as a good page.
        if (report.State != "ok") return FetchOutcomeKind.Inconclusive;

        // Title and excerpt are joined with a space so a word split across them cannot match, and
        // either one alone can match.
        var page = report.Title + " " + report.Excerpt;
        // A 403 or a block host counts as blocked on its own. Block words count only off a
        // recognized portal page, since a booking or services page may contain words like
        // "forbidden".
        var blocked = report.Status == 403
                   || IsBlockHost(report.Host)
                   || (BlockedPattern.IsMatch(page) && !LooksLikePortal(report));
        if (blocked) return FetchOutcomeKind.Blocked;

        // 429 and 5xx are checked after the block test, so a block page served with those codes
        // still classifies as Blocked.
        if (report.Status == 429) return FetchOutcomeKind.TooManyRequests;
        if (report.Status >= 500) return FetchOutcomeKind.ServerError;

        // A zero or negative length, or a page with no title and no excerpt, is Empty even with a
        // 200 status.
        if (report.BodyLength <= 0 || (string.IsNullOrWhiteSpace(report.Title) && string.IsNullOrWhiteSpace(report.Excerpt)))
            return FetchOutcomeKind.Empty;

        // Content-aware generic error page: an error status, error-shaped words,
        // and neither a booking form nor a recognized portal page.
        if (!report.HasBookingForm && !LooksLikePortal(report) && ErrorPagePattern.IsMatch(page)
            && report.Status >= 400)
            return FetchOutcomeKind.ErrorPage;

        // A routed failure surface: the path is decisive while the status is not.
        if (!report.HasBookingForm && !LooksLikePortal(report) && IsErrorPath(report.Path))
            return FetchOutcomeKind.ErrorPage;

        // Anything that passed every test above, including a 2xx page from another host, falls
        // through to Normal.
        return FetchOutcomeKind.Normal;
    }

    /// <summary>
    /// A recognized portal surface: a 2xx/3xx answer from the portal host that
    /// carries a booking form or is the services page.
    /// </summary>
    private static bool LooksLikePortal(FetchReport report)
    {
        // This is an exact host match, case-insensitive, so a subdomain or look-alike host is
        // never the portal.
        if (!string.Equals(report.Host, "prenotami.esteri.it", System.StringComparison.OrdinalIgnoreCase)) return false;
        var status = report.Status;
        // Only 200 to 399 counts, so a portal error status never shields a page from the block or
        // error tests.
        if (status < 200 || status >= 400) return false;
        // Without a booking form, only the services page counts.
        if (!report.HasBookingForm)
        {
            // A null path becomes empty, and a trailing slash is dropped, so "/Services/" and
            // "/Services" are treated the same.
            var p = (report.Path ?? "").TrimEnd('/');
            return p.Equals("/Services", System.StringComparison.OrdinalIgnoreCase);
        }
        // Any 2xx or 3xx portal page that has a booking form counts as the portal, whatever its
        // path.
        return true;
    }

    /// <summary>
    /// A firewall block page, recognized by its host.
    /// </summary>
    private static bool IsBlockHost(string? host)
        => host is not null && host.Contains("perfdrive", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The block test for a caller that has only a title, an excerpt and
    /// optionally a status.
    /// </summary>
    public static bool LooksBlocked(string title, string excerpt, int status = 0)
        => status == 403 || BlockedPattern.IsMatch(title + " " + excerpt);

    /// <summary>
    /// True when the outcome looks like normal load rather than a hard fault.
    /// These are the outcomes for which shortening the next interval is wrong.
    /// </summary>
    public static bool IsCongestion(FetchOutcomeKind kind)
        => kind is FetchOutcomeKind.Timeout or FetchOutcomeKind.TooManyRequests or FetchOutcomeKind.ServerError
           or FetchOutcomeKind.ErrorPage or FetchOutcomeKind.Empty or FetchOutcomeKind.NetworkError;
}

/// <summary>
/// Measures how far the device clock disagrees with the server.
/// </summary>
public static class ClockSkew
{
    /// <summary>
    /// Returns (localTime − serverTime): positive when the device runs ahead of
    /// the server, negative when it runs behind.
    /// Returns null when there is no Date header or the value is unparseable.
    /// </summary>
    public static System.TimeSpan? Measure(string? dateHeader, System.DateTime localUtcAtResponse)
    {
        // A null, empty or whitespace header yields null rather than a zero skew.
        if (string.IsNullOrWhiteSpace(dateHeader)) return null;
        // AssumeUniversal treats a header with no zone as UTC, so the value lines up with
        // localUtcAtResponse.
        if (!System.DateTimeOffset.TryParse(dateHeader, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var server))
            return null;
        // For example, a local time of 12:00:05 against a server time of 12:00:00 gives +5 s.
        return localUtcAtResponse - server.UtcDateTime;
    }
}
