namespace Shared.Client.Constants;

public static class Api
{
    /// <summary>The lowest controller API version this client works with; also the version it asks for first.</summary>
    public const string MinimumApiVersion = "18";
}

/// <summary>How often a failing controller step is retried before the user is told, and the pause between tries (seconds).</summary>
public static class ControllerIntervals
{
    public const int CredentialsExpiredRetryCount = 5;
    public const int UnknownUserRetryCount = 3;
    public const int CryptographicCachedPinRetryCount = 3;
    public const double CredentialsExpiredTimeout = 60;
    public const double UnknownUserTimeout = 120;
    public const double CryptographicCachedPinTimeout = 30;
}
