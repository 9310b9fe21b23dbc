namespace Shared.Client.Service;

/// <summary>
/// Accepts the clients that drive the program (the UI, or the headless console).
/// </summary>
public interface IServiceListener : IDisposable
{
    /// <summary>
    /// Raised when a client asks the program to end.
    /// </summary>
    event Action? OnShutdown;

    void Start();

    /// <summary>
    /// True when the listener still accepts a connection within the given time.
    /// </summary>
    Task<bool> PingAsync(int milliseconds);
}

public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
