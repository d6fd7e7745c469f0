namespace NorriTo.Monitoring;

/// <summary>The kind of incident a run is living through.</summary>
public enum IncidentClass
{
    Congestion,
    Offline,
    Login,
    UnknownPage,
    Security,
    WebView,
    Busy,
    Limit,
    Found,
    Stop,
}

/// <summary>How loudly the user is told; ordered N0 &lt; N1 &lt; N2 &lt; N3.</summary>
public enum AttentionLevel
{
    N0,
    N1,
    N2,
    N3,
}

/// <summary>What a monitored page is.</summary>
public enum MonitorPageClass
{
    Form,
    NoSlots,
    Login,
    Challenge,
    Other,
}

/// <summary>What the monitor does about a page.</summary>
public enum MonitorAction
{
    Found,
    Continue,
    PauseChallenge,
    RefreshSession,
    ReLogin,
}

/// <summary>Where a monitoring run stands.</summary>
public enum MonitorState
{
    Idle,
    Found,
    Stopped,
}

/// <summary>The coarse outcome of one background fetch.</summary>
public enum FetchOutcomeKind
{
    Normal,
    Timeout,
    NetworkError,
    Inconclusive,
    Blocked,
    TooManyRequests,
    ServerError,
    Empty,
    ErrorPage,
}

/// <summary>Whether the saved login may be used for an automatic one.</summary>
public enum SavedLoginVerdict
{
    Ok,
    Missing,
    Unusable,
    DifferentAccount,
}

/// <summary>What became of a wake offered to the policy.</summary>
public enum WakeVerdict
{
    Queued,
    IgnoredRepeated,
    IgnoredExpired,
    IgnoredInactive,
}

/// <summary>The monitor's state as the wake policy sees it.</summary>
public enum WakeMonitorState
{
    Inactive,
    /// <summary>Running and waiting for its next probe: a wake is queued and falls due.</summary>
    Waiting,
    Busy,
    Stopped,
}

/// <summary>The phase of an incident's pacing.</summary>
public enum ResiliencePhase
{
    Retry,
    Slow,
    Hold,
    Stopped,
}

/// <summary>The state of the live link with the monitoring service.</summary>
public enum NetworkConnectionState
{
    /// <summary>The first attempt; the default value.</summary>
    Connecting,
    Reconnecting,
    Polling,
    Offline,
    Online,
    Stopped,
}

/// <summary>What the client does after a connection ends.</summary>
public enum NetworkCloseAction
{
    Reconnect,
    BackOff,
    NewRunReconnect,
    Fallback,
}

/// <summary>Why the service asked the client to fall back to local monitoring.</summary>
public enum NetworkFallbackReason
{
    /// <summary>Close code 4400: the request was not valid.</summary>
    InvalidRequest,
    /// <summary>Close code 4403: this client may not use the service.</summary>
    Forbidden,
    /// <summary>Close code 4410: this app version is retired.</summary>
    VersionRetired,
}

/// <summary>Decides how long to wait before the next check.</summary>
public interface IMonitorScheduler
{
    TimeSpan NextDelay(int consecutiveFailures);
}
