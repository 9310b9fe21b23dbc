namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the logic asks of the platform it runs on.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// False while the platform wants the session paused (its sub-logic is then skipped).
    /// </summary>
    bool ShouldIBeRunning { get; }

    bool Pause { set; }

    void ClearCookies();

    /// <summary>Seconds since the user's last input; 0 without a user.</summary>
    int UserSecondsIdle => 0;
}
