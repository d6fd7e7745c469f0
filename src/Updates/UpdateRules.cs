namespace NorriTo.Updates;

public sealed record UpdateDecision(UpdateStatus Status, ChannelRelease? Release, AppVersion MinSupported);

public static class UpdateRules
{
    public const string StableChannel = "stable";
    public const string TestChannel = "test";

    /// <summary>Host the installers are served from; anything outside it is rejected outright.</summary>
    public const string AllowedHost = "norrito.example";

    /// <summary>
    /// How often the app checks for updates.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// How long the first check is deferred after launch.
    /// </summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Anything other than "test" (case and surrounding spaces ignored), including null or empty,
    /// maps to stable.
    /// </summary>
    public static string NormalizeChannel(string? channel)
        => string.Equals(channel?.Trim(), TestChannel, StringComparison.OrdinalIgnoreCase)
            ? TestChannel : StableChannel;

    /// <summary>
    /// Only the allowed host and its subdomains -- not hosts that merely start with it.
    /// The check goes through the IDN host.
    /// </summary>
    public static bool IsAllowedHost(string host)
        => host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + AllowedHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the URL is https, without credentials, and on an allowed host.</summary>
    public static bool IsAllowedUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && string.IsNullOrEmpty(uri.UserInfo)
           && IsAllowedHost(uri.IdnHost);

    /// <summary>
    /// Anti-rollback. An older sequence (a re-published or cached manifest) never counts.
    /// Keeping the same sequence is allowed: that is just checking again.
    /// </summary>
    public static bool IsNotOlder(UpdateManifest candidate, UpdateManifest? lastAccepted)
        => lastAccepted == null || candidate.Sequence >= lastAccepted.Sequence;

    public static UpdateDecision Decide(UpdateManifest manifest, AppVersion current, string? channel)
    {
        // A test channel lacking an entry uses the stable release instead.
        var name = NormalizeChannel(channel);

        // A channel missing from the manifest falls back to stable instead of hiding the update.
        if (!manifest.Channels.TryGetValue(name, out var release))
            manifest.Channels.TryGetValue(StableChannel, out release);

        // Equal versions count as up to date; only a strictly newer release is offered.
        if (release == null || release.Version <= current)
            return new UpdateDecision(UpdateStatus.UpToDate, null, manifest.MinSupported);

        // MinSupported is judged against the channel's version: a release below the minimum
        // must not count as a forced update.
        var required = current < manifest.MinSupported && release.Version >= manifest.MinSupported;
        return new UpdateDecision(required ? UpdateStatus.Required : UpdateStatus.Available, release, manifest.MinSupported);
    }
}
