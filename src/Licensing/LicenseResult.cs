using System;

namespace NorriTo.Licensing;

/// <summary>
/// Outcome of a verification or pass-activation call. <see cref="Snapshot"/>
/// is always set on <c>ok</c> and otherwise keeps whatever the app already
/// had, so a failed refresh never degrades anyone's effective plan.
/// </summary>
/// <param name="Ok">True when the server confirmed the licence.</param>
/// <param name="Error">Set when <see cref="Ok"/> is false.</param>
/// <param name="Snapshot">The state to use going forward.</param>
/// <param name="RetryAfterSeconds">
/// Server cooldown in seconds (the <c>Retry-After</c> value). Set only on a
/// <see cref="LicenseError.RateLimited"/> return so the clients can show a
/// precise wait.
/// </param>
public sealed record LicenseResult(
    bool Ok,
    LicenseError Error,
    LicenseSnapshot Snapshot,
    int? RetryAfterSeconds = null);

/// <summary>
/// Outcome of <c>POST /api/app/licence/followup</c>. Deliberately separate
/// from <see cref="LicenseResult"/>: it carries no snapshot, so a follow-up
/// never triggers a license refresh.
/// </summary>
public sealed record FollowupResult(
    bool Ok,
    LicenseError Error,
    int? RetryAfterSeconds = null);

/// <summary>
/// Outcome of the consent-gated marketing calls
/// (<c>/api/app/marketing/preferences</c> and
/// <c>/api/app/marketing/unsubscribe</c>). Carries the server's normalized
/// copy of the stored value. Deliberately never carries a plan or a refresh:
/// marketing consent is not a licence fact and must not move a gate.
/// </summary>
public sealed record MarketingResult(
    bool Ok,
    LicenseError Error,
    string? State = null,
    int? RetryAfterSeconds = null);

/// <summary>
/// Outcome of the account rebind call (<c>POST /api/app/account/rebind</c>).
/// Deliberately NOT a license refresh.
/// </summary>
/// <remarks>
/// <see cref="AvailableAt"/> tells when the next rebind is possible, when the
/// server reports it.
/// </remarks>
public sealed record RebindResult(
    bool Ok,
    LicenseError Error,
    DateTimeOffset? AvailableAt,
    LicenseSnapshot Snapshot,
    int? RetryAfterSeconds = null);
