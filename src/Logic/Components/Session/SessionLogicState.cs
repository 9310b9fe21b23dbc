using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Enums;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of the session; every change of its ConnectionStatus is passed on to the UI.
/// </summary>
public abstract class SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus) : InternalState<SessionLogic>(logic)
{
    private ConnectionStatus _connectionStatus = connectionStatus;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (_connectionStatus == value)
            {
                return;
            }

            _connectionStatus = value;
            Logic.HandleConnectionStatusChanged();
        }
    }

    public override string ToString() => GetType().Name;
}

/// <summary>
/// Only a starting point: any state may follow it.
/// </summary>
public class IdleState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnected)
{
    protected override bool IsValidTransition(IInternalState newState) => true;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;
}

/// <summary>
/// Waits for the sign-in; it ends signed in, and a sign-out asked for meanwhile is refused as there
/// is nothing to tear down.
/// </summary>
public class LoggingInState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnected)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessLoggingInAsync(currentTime);
}

/// <summary>
/// Signed in: Connecting until the sites are online or connectingTimeout seconds have passed,
/// Disconnected while suspended and Connecting again once resumed, even when a pass that still saw
/// the suspension ends after Resume set Connecting. It is left only by signing out.
/// </summary>
public class LoggedInState(SessionLogic logic, int connectingTimeout) : SessionLogicState(logic, ConnectionStatus.Connecting)
{
    private Time? _connectingSince;

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);
        if (Logic.IsSuspended)
        {
            ConnectionStatus = ConnectionStatus.Disconnected;
            return;
        }

        if (ConnectionStatus == ConnectionStatus.Disconnected)
        {
            ConnectionStatus = ConnectionStatus.Connecting;
        }

        if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime;
        if (Logic.Status == LogicStatus.Online || currentTime.Seconds - _connectingSince.Value.Seconds >= connectingTimeout)
        {
            ConnectionStatus = ConnectionStatus.Connected;
        }
    }
}

/// <summary>
/// Tears the signed-in session down and goes back to signing in.
/// </summary>
public class DisconnectingState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnecting)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessDisconnectingAsync();
}
