namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the endpoint a <see cref="ServiceListener"/> takes its clients from.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    IServiceServerCommunication Open();
}

public interface IServiceServerCommunication : IDisposable
{
    /// <summary>
    /// Where clients connect, as written to the listener's endpoint file.
    /// </summary>
    string Endpoint { get; }

    Task<Stream> AcceptAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Connects to the endpoint and waits until <see cref="AcceptAsync"/> has taken that connection,
    /// which it keeps for itself.
    /// </summary>
    Task<bool> PingAsync(int milliseconds);
}

/// <summary>
/// Serves the clients of one kind of connection (UI JSON-RPC or headless text).
/// </summary>
public interface IConnectionFactory
{
    /// <summary>
    /// Raised when a client asks the program to end.
    /// </summary>
    event Action? OnShutdown;

    /// <summary>
    /// Serves one accepted client until it disconnects or the token is cancelled.
    /// </summary>
    Task ServeAsync(Stream stream, CancellationToken cancellationToken);
}
