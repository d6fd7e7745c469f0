using System;

namespace NorriTo.Licensing;

/// <summary>
/// What the next heartbeat-poll iteration should do.
/// </summary>
/// <param name="Delay">How long to wait before the next poll.</param>
/// <param name="ConsecutiveFailures">How many <i>transient</i> poll errors in a
/// row have been seen so far.</param>
/// <param name="Error">The license error being acted on, or <c>null</c> when
/// there is none.</param>
public sealed record PollDecision(PollAction Action, TimeSpan Delay,
    int ConsecutiveFailures, LicenseError? Error);
