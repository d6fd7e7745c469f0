namespace NorriTo.Services;

/// <summary>Error whose message is ready to be shown to the user (invalid profile, malformed service code).</summary>
public sealed class UserFacingException(string message) : InvalidOperationException(message)
{
}
