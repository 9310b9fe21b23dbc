namespace Shared.Client.App.Interfaces;

/// <summary>
/// No-op tools: always running, and pausing has no effect.
/// </summary>
public class NullPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }

    public virtual void ClearCookies()
    {
    }
}

/// <summary>
/// Running state is simply the inverse of Pause.
/// </summary>
public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;

    public void ClearCookies()
    {
    }

    public bool Pause { get; set; } = false;
}
