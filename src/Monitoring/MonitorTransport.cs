/*
 * Declares two immutable records: a snapshot of one page fetch with flags, text and timing, and
 * the settings for a network client. The client settings' optional properties have defaults, some
 * taken from NetworkProtocol, and callers can override them with object initializers or with
 * expressions.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorriTo.Monitoring;

/// <summary>
/// The parameters after Error are optional, so callers may omit them; the numeric ones default to
/// zero and the strings to null.
/// </summary>
public sealed record MonitorFetchDto(
    string State,
    int Status,
    string? Host,
    string? Path,
    bool Redirected,
    bool HasBookingForm,
    bool HasLoginFields,
    bool HasChallenge,
    bool LoggedIn,
    string? Title,
    string? Excerpt,
    string? NoticeText,
    string? Error,
    string? Consulate = null,
    long ElapsedMs = 0,
    int BodyLength = 0,
    string? DateHeader = null,
    long LocalEpochMs = 0,
    string? ErrorName = null);

public sealed record NetworkClientOptions(
    string BaseUrl,
    string ServiceId,
    string? Consulate,
    string AppVersion)
{
    public TimeSpan PingInterval { get; init; } = NetworkProtocol.PingInterval;
    public TimeSpan WelcomeTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public int PollAfterFailures { get; init; } = 3;
    public TimeSpan WebSocketRetryInterval { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Takes the failure streak and a random draw from Random and returns the delay before
    /// reconnecting.
    /// </summary>
    public Func<int, double, TimeSpan> Backoff { get; init; } = NetworkProtocol.Backoff;
    /// <summary>
    /// Defaults to the shared thread-safe generator; pass a fixed function to make the Backoff
    /// draws repeatable.
    /// </summary>
    public Func<double> Random { get; init; } = System.Random.Shared.NextDouble;
    /// <summary>
    /// Stays null unless set, because this property has no default interval of its own.
    /// </summary>
    public TimeSpan? PollIntervalOverride { get; init; }
    public TimeSpan PongTimeout { get; init; } = TimeSpan.FromSeconds(75);
    public TimeSpan WatchdogInterval { get; init; } = TimeSpan.FromSeconds(15);
    public Action<string>? Log { get; init; }
}
