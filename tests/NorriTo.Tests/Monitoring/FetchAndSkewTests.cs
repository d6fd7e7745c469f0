using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class FetchAndSkewTests
{
    /// <summary>
    /// The defaults describe a normal portal services page, and each case changes only what it
    /// tests.
    /// </summary>
    private static FetchReport Report(string state = "ok", int status = 200, string host = "prenotami.esteri.it",
        string path = "/Services", int length = 1000, string title = "Prenot@mi", string excerpt = "Servizi",
        bool form = false) => new(state, status, host, path, length, title, excerpt, form, false);

    [Fact]
    public void APortalPageIsNormalAndATimeoutIsCongestion()
    {
        Assert.Equal(FetchOutcomeKind.Normal, FetchClassifier.Classify(Report()));
        Assert.True(FetchClassifier.IsCongestion(FetchClassifier.Classify(Report(state: "timeout"))));
    }

    [Fact]
    public void ClassificationFollowsItsOrder()
    {
        // The transport state is checked before the status: a fetch error with 403 is
        // NetworkError, not Blocked.
        Assert.Equal(FetchOutcomeKind.NetworkError, FetchClassifier.Classify(Report(state: "fetch-error", status: 403)));
        // An unknown state is Inconclusive, not Normal.
        Assert.Equal(FetchOutcomeKind.Inconclusive, FetchClassifier.Classify(Report(state: "weird")));
        Assert.Equal(FetchOutcomeKind.Blocked, FetchClassifier.Classify(Report(status: 403)));
        Assert.Equal(FetchOutcomeKind.Blocked, FetchClassifier.Classify(Report(host: "x.perfdrive.com")));
        // Block words count off the portal, even on a 429.
        Assert.Equal(FetchOutcomeKind.Blocked, FetchClassifier.Classify(Report(status: 429, host: "cdn.example", title: "Access denied")));
        // ...but not on the portal's own services page.
        Assert.Equal(FetchOutcomeKind.Normal, FetchClassifier.Classify(Report(excerpt: "forbidden words")));
        // A 429 on the portal itself is TooManyRequests; only off-portal block words turn it into
        // Blocked.
        Assert.Equal(FetchOutcomeKind.TooManyRequests, FetchClassifier.Classify(Report(status: 429)));
        Assert.Equal(FetchOutcomeKind.ServerError, FetchClassifier.Classify(Report(status: 502)));
        Assert.Equal(FetchOutcomeKind.Empty, FetchClassifier.Classify(Report(length: 0)));
        // A whitespace title and an empty excerpt count as Empty even with 1000 bytes of body.
        Assert.Equal(FetchOutcomeKind.Empty, FetchClassifier.Classify(Report(title: " ", excerpt: "")));
        Assert.Equal(FetchOutcomeKind.ErrorPage, FetchClassifier.Classify(Report(status: 404, path: "/x", title: "Server Error")));
        Assert.Equal(FetchOutcomeKind.ErrorPage, FetchClassifier.Classify(Report(path: "/Error/GenericError")));
        // A form on an /Error path still counts as a normal page.
        Assert.Equal(FetchOutcomeKind.Normal, FetchClassifier.Classify(Report(path: "/Error", form: true)));
    }

    [Fact]
    public void CongestionIsLoadNotAFault()
    {
        Assert.True(FetchClassifier.IsCongestion(FetchOutcomeKind.ServerError));
        Assert.True(FetchClassifier.IsCongestion(FetchOutcomeKind.NetworkError));
        Assert.False(FetchClassifier.IsCongestion(FetchOutcomeKind.Blocked));
        Assert.False(FetchClassifier.IsCongestion(FetchOutcomeKind.Normal));
    }

    [Fact]
    public void ClockSkewIsLocalMinusServer()
    {
        // The local clock is 5 s ahead of the server's 10:00:00.
        var local = new DateTime(2026, 12, 13, 10, 0, 5, DateTimeKind.Utc);

        Assert.Equal(TimeSpan.FromSeconds(5), ClockSkew.Measure("Sun, 13 Dec 2026 10:00:00 GMT", local));
        // A timestamp without an offset is read as UTC: 10:00:05 − 10:01:00 = −55 s.
        Assert.Equal(TimeSpan.FromSeconds(-55), ClockSkew.Measure("2026-12-13T10:01:00", local));
        // A blank or unparsable value gives null, never a zero skew.
        Assert.Null(ClockSkew.Measure(" ", local));
        Assert.Null(ClockSkew.Measure("yesterday", local));
    }
}
