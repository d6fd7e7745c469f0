namespace NorriTo.Updates;

/// <summary>
/// The result of one update check. <see cref="Reachable"/> is the part the UI shows honestly:
/// "you are up to date" and "could not check" must not be the same thing.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, ChannelRelease? Release, AppVersion MinSupported, bool Reachable)
{
    /// <summary>The check could not be made at all. Distinct from "up to date".</summary>
    public static UpdateCheck None { get; } = new(UpdateStatus.UpToDate, null, null!, false);
}

public static class UpdateOutcomes
{
    public static UpdateCheckOutcome From(UpdateCheck? check)
    {
        // Without a release, only a manifest that was actually fetched counts as up to date; a
        // cached-only or failed check is reported as Failed.
        if (check is null || check.Release is null)
            return (check?.Reachable ?? false) ? UpdateCheckOutcome.UpToDate : UpdateCheckOutcome.Failed;

        return check.Status switch
        {
            UpdateStatus.Required => UpdateCheckOutcome.Required,
            _ => UpdateCheckOutcome.Available,
        };
    }
}
