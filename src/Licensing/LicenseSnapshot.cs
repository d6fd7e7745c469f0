using System;

namespace NorriTo.Licensing;

/// <summary>
/// Immutable snapshot of the user's current effective licence state.
/// The app holds exactly one of these; every gate reads it.
/// </summary>
/// <param name="Plan">Effective plan.</param>
/// <param name="PassExpiresAt">Pass expiry, else <c>null</c>.</param>
/// <param name="Status">Why the plan is what it is.</param>
/// <param name="LastVerifiedAt">
/// When the last successful verification happened. <c>null</c> until the
/// first one.
/// </param>
/// <param name="ClockSuspect">
/// Set when the machine clock looks wound back relative to the last
/// verification.
/// </param>
public sealed record LicenseSnapshot(
    LicensePlan Plan,
    DateTimeOffset? PassExpiresAt,
    LicenseStatus Status,
    DateTimeOffset? LastVerifiedAt,
    // Optional flags; they default to a clean state and sit alongside the
    // plan rather than replacing it.
    bool ClockSuspect = false,
    bool PortalAccountMismatch = false,
    bool PrenotamiBound = false,
    string? BoundAccountHint = null,
    // When the next account rebind is possible, if the server said so.
    DateTimeOffset? RebindAvailableAt = null)
{
    /// <summary>Fresh install: free plan, never verified.</summary>
    public static LicenseSnapshot Anonymous { get; } =
        new(LicensePlan.Free, null, LicenseStatus.Anonymous, null);

    /// <summary>True when the effective plan is <see cref="LicensePlan.Complete"/>.</summary>
    public bool IsComplete => Plan == LicensePlan.Complete;
}
