/*
 * Maps a classified page, the session's age and whether a re-login just happened to the monitor's
 * next action.
 */
namespace NorriTo.Monitoring;

public static class MonitorDecider
{
    /// <summary>
    /// A login page right after a re-login refreshes instead of logging in again; any other
    /// unlisted class refreshes only when just re-logged in or younger than SuspiciousSessionAge.
    /// </summary>
    public static MonitorAction Decide(MonitorPageClass pageClass, TimeSpan sessionAge, bool justReLoggedIn) => pageClass switch
    {
        MonitorPageClass.Form => MonitorAction.Found,
        MonitorPageClass.NoSlots => MonitorAction.Continue,
        MonitorPageClass.Challenge => MonitorAction.PauseChallenge,
        MonitorPageClass.Login => justReLoggedIn ? MonitorAction.RefreshSession : MonitorAction.ReLogin,
        _ => justReLoggedIn || sessionAge < MonitorPolicy.SuspiciousSessionAge
                ? MonitorAction.RefreshSession
                : MonitorAction.ReLogin,
    };
}
