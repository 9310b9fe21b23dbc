using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// What the UI's requests need of the current session beyond <see cref="ISessionLogic"/>.
/// </summary>
public interface IUiSession
{
    IActionCenter ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>The client apps while signed in; null before.</summary>
    ClientAppLogic? ClientApps { get; }

    /// <summary>
    /// Answers one of the session's user actions; a null answer declines it. False when the
    /// session has no action of that id.
    /// </summary>
    Task<bool> RespondToUserActionAsync(string id, string? answer);
}

/// <summary>
/// Carries out the UI's requests: each is a contract logic acting on the status provider, the
/// setup or the current session. One instance serves every UI connection.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider, AppConfiguration appConfiguration)
{
    public event Action? OnShutdown;

    public StatusProvider StatusProvider { get; } = statusProvider;
    public AppConfiguration AppConfiguration { get; } = appConfiguration;
    public SetupLogic SetupLogic => StatusProvider.SetupLogic;
    public ISessionLogic? Session => StatusProvider.CurrentSession;
    public IUiSession UiSession => Session as IUiSession ?? throw new InvalidOperationException("No profile is signed in");

    /// <summary>
    /// Runs the logic off the caller's synchronization context, so that a logic waiting on the
    /// controller cannot block the connection's dispatcher.
    /// </summary>
    public object ContractResponse(IncomingContractLogic logic)
    {
        try
        {
            return Task.Run(() => logic.ExecuteAsync(this)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or IOException)
        {
            Log.Warn($"{logic.GetType().Name} failed: {ex.Message}");
            return ResponseContract.Failed(ex.Message);
        }
    }

    public ConsumerAction? FindAction(string? id) =>
        StatusProvider.GetPendingConsumerActions().FirstOrDefault(action => action.Id == id);

    /// <summary>
    /// Passes the answer to whoever asked: the sign-in (a null answer cancels it, any other is the
    /// one-time code of its MFA step) or the session that owns the action. An action nobody owns
    /// any more is done with once answered.
    /// </summary>
    public async Task AnswerAsync(ConsumerAction action, string? answer)
    {
        if (action.Consumable is LoginRequest request)
        {
            request.Answer(answer == null ? new LoginAnswer { Cancel = true } : new LoginAnswer { Code = answer });
            return;
        }

        if (action.Consumable is IAnsweredConsumable answered)
        {
            await answered.AnswerAsync(action, answer);
            return;
        }

        if (Session is IUiSession session && await session.RespondToUserActionAsync(action.Id, answer))
        {
            return;
        }

        StatusProvider.RemovePendingConsumerActions(pending => pending == action);
    }

    public void Logout()
    {
        StatusProvider.ShouldAutoLogin = false;
        Session?.Logout(false);
    }

    public Task SuspendAsync() => Session?.SuspendAsync() ?? Task.CompletedTask;

    public void Resume() => Session?.Resume();

    public void Shutdown() => OnShutdown?.Invoke();
}
