using NorriTo.Telemetry;

namespace NorriTo.Monitoring;

/// <summary>
/// Plain page facts only; the page class is carried separately by MonitorProbe. Consulate stays
/// null unless the snapshot sets it.
/// </summary>
public sealed record MonitorSnapshotDto(
    string Host,
    string Path,
    bool HasBookingForm,
    bool HasLoginFields,
    bool HasChallenge,
    bool LoggedIn,
    string Title,
    string Excerpt,
    string NoticeText,
    string? Consulate = null);

/// <summary>
/// One detection pass: classification + snapshot. Carries the transport used,
/// the fetch outcome kind, the call duration, the HTTP status and an optional
/// error name.
/// </summary>
public sealed record MonitorProbe(
    MonitorPageClass PageClass,
    MonitorSnapshotDto Snapshot,
    string Via = "fetch",
    FetchOutcomeKind Failure = FetchOutcomeKind.Normal,
    long ElapsedMs = 0,
    int HttpStatus = 0,
    string? ErrorName = null);
