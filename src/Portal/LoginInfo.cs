namespace NorriTo.Portal;

public sealed record LoginInfo(bool IsLogin, bool Authenticated, bool IsReady);
