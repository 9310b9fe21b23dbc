using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// A TCP endpoint on 127.0.0.1 only; port 0 takes a free port.
/// </summary>
public class TcpServerCommunicationFactory(int port) : IServiceServerCommunicationFactory
{
    public const int DefaultPort = 47310;

    public IServiceServerCommunication Open() => new TcpServerCommunication(port);
}

public sealed class TcpServerCommunication : IServiceServerCommunication
{
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<EndPoint, TaskCompletionSource> _probes = new();

    public TcpServerCommunication(int port)
    {
        // The listener uses loopback only. With port 0 the system picks a free port, and Port and
        // Endpoint then report that port.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string Endpoint => _listener.LocalEndpoint.ToString()!;

    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var socket = await _listener.AcceptSocketAsync(cancellationToken);
            // A ping connection is recognised by its client endpoint. It is closed and completes
            // the ping, and the loop keeps waiting, so callers only ever get real clients.
            if (socket.RemoteEndPoint is { } remote && _probes.TryRemove(remote, out var probe))
            {
                socket.Dispose();
                probe.TrySetResult();
                continue;
            }

            socket.NoDelay = true;
            return new NetworkStream(socket, ownsSocket: true);
        }
    }

    public async Task<bool> PingAsync(int milliseconds)
    {
        // The single timeout covers both the connect and the wait for the accept together.
        using var timeout = new CancellationTokenSource(milliseconds);
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Binding first fixes the local endpoint, so it can be registered before connecting and
        // matched on the accept side.
        client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var local = client.LocalEndPoint!;
        // Continuations run asynchronously, so the ping does not resume on the accept loop's
        // thread inside TrySetResult.
        var accepted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _probes[local] = accepted;
        try
        {
            await client.ConnectAsync(_listener.LocalEndpoint, timeout.Token);
            // A connect can succeed from the system's backlog alone. Waiting for the accept shows
            // that the accept loop is actually running.
            await accepted.Task.WaitAsync(timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            // The probe entry is removed on every outcome, including a timeout.
            _probes.TryRemove(local, out _);
        }
    }

    public void Dispose() => _listener.Dispose();
}
