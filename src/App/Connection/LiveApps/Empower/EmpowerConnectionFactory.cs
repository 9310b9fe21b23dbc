using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Serves UI connections: JSON-RPC, one message per line, with one EmpowerRpcService each; every
/// state the status provider raises is pushed to each connected UI as the notification "state".
/// </summary>
public sealed class EmpowerConnectionFactory : IConnectionFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;

    public EmpowerConnectionFactory(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic)
    {
        _statusProvider = statusProvider;
        _incomingContractLogic = incomingContractLogic;
        _incomingContractLogic.OnShutdown += () => OnShutdown?.Invoke();
    }

    public event Action? OnShutdown;

    public async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
    {
        var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = new JsonSerializerOptions(Serializer.DefaultJson) };
        using var rpc = new EmpowerJsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter));
        rpc.AddLocalRpcTarget(new EmpowerRpcService(_statusProvider, _incomingContractLogic, isWeb: false, Guid.NewGuid()));

        void Push(StateContract state) => rpc.NotifyAsync("state", state).ContinueWith(
            task => Log.Debug($"State not pushed: {task.Exception!.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);

        _statusProvider.OnStateChanged += Push;
        try
        {
            rpc.StartListening();
            Log.Info("UI connected");
            Push(_statusProvider.GetCurrentState());
            await rpc.Completion.WaitAsync(cancellationToken);
        }
        finally
        {
            _statusProvider.OnStateChanged -= Push;
            Log.Info("UI disconnected");
        }
    }
}

/// <summary>
/// Sends a RemoteInvocationException that a service method throws to the UI with its own error
/// code and data (NotAllowedOnWeb's -10), where JsonRpc would report a generic invocation error.
/// </summary>
public class EmpowerJsonRpc(IJsonRpcMessageHandler messageHandler) : JsonRpc(messageHandler)
{
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception) =>
        exception is RemoteInvocationException refused
            ? new JsonRpcError.ErrorDetail { Code = (JsonRpcErrorCode)refused.ErrorCode, Message = refused.Message, Data = refused.ErrorData }
            : base.CreateErrorDetails(request, exception);
}

/// <summary>
/// Makes the UI's listener: a TCP endpoint on 127.0.0.1 serving UI connections.
/// </summary>
public class EmpowerServiceListenerFactory(
    IServiceServerCommunicationFactory communicationFactory,
    EmpowerConnectionFactory connectionFactory,
    string? workingDirectory) : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener() => new ServiceListener(communicationFactory, connectionFactory, workingDirectory);
}
