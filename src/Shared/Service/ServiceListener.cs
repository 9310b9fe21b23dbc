using System.Net.Sockets;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Accepts clients on the endpoint the communication factory opens and hands each to the
/// connection factory. With a working directory, the endpoint is written to its "endpoint" file
/// while the listener runs, so that a client can find a port chosen by the system.
/// </summary>
public sealed class ServiceListener(
    IServiceServerCommunicationFactory communicationFactory,
    IConnectionFactory connectionFactory,
    string? workingDirectory) : IServiceListener
{
    private const string EndpointFileName = "endpoint";

    private readonly CancellationTokenSource _stop = new();
    private IServiceServerCommunication? _server;

    public event Action? OnShutdown;

    public void Start()
    {
        // The server is opened before the endpoint is written, so with port 0 the file holds the
        // port the system chose.
        _server = communicationFactory.Open();
        connectionFactory.OnShutdown += RaiseShutdown;
        if (workingDirectory != null)
        {
            File.WriteAllText(Path.Combine(workingDirectory, EndpointFileName), _server.Endpoint);
        }

        Log.Info($"Listening on {_server.Endpoint}");
        // The accept loop is not awaited. It logs its own failure and ends on its own.
        _ = AcceptAsync(_server, _stop.Token);
    }

    /// <summary>
    /// Before Start and after Dispose this answers false without touching the server.
    /// </summary>
    public Task<bool> PingAsync(int milliseconds) =>
        _server == null || _stop.IsCancellationRequested ? Task.FromResult(false) : _server.PingAsync(milliseconds);

    public void Dispose()
    {
        connectionFactory.OnShutdown -= RaiseShutdown;
        // A second Dispose returns here, but the shutdown handler is still unsubscribed above.
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        // The token is cancelled before the server is disposed, so the accept loop treats the
        // resulting exception as a stop and does not log it as an error.
        _stop.Cancel();
        _server?.Dispose();
        // The endpoint file is deleted only if Start ran, since only Start writes it.
        if (workingDirectory != null && _server != null)
        {
            File.Delete(Path.Combine(workingDirectory, EndpointFileName));
        }
    }

    private void RaiseShutdown() => OnShutdown?.Invoke();

    private async Task AcceptAsync(IServiceServerCommunication server, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            Stream stream;
            try
            {
                stream = await server.AcceptAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // A failure is logged only when the listener was not being stopped.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Error($"Listener on {server.Endpoint} stopped: {ex.Message}");
                }

                return;
            }

            // Each client is served concurrently; the loop goes straight back to accepting.
            _ = ServeAsync(stream, cancellationToken);
        }
    }

    private async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
    {
        // The stream is disposed however serving ends.
        await using (stream)
        {
            try
            {
                await connectionFactory.ServeAsync(stream, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Ordinary ends of a connection are logged at debug level; anything else is logged
                // as an error with the full exception.
                Log.Debug($"Client connection ended: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Error($"Client connection failed: {ex}");
            }
        }
    }
}
