using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Service.Headless;

/// <summary>
/// Where the headless service stands, as the status command tells it.
/// </summary>
public record ServiceStatus(ConnectionStatus ConnectionStatus, bool Paused, string? Profile, bool WaitingForLogin,
    string? LoginError, IReadOnlyList<(string Name, string Status)> Sites);

/// <summary>
/// Plays the UI for the headless service: on every state change it keeps the configured profile
/// (added from the configured link) selected and answers the pending login action with the
/// configured credentials or certificate, once per action; a configuration change answers again,
/// or signs in again when the session was signed in with what changed.
/// </summary>
public sealed class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurator;
    private readonly IPlatformTools _platformTools;
    private readonly object _lock = new();
    private bool _paused;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurator, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configurator = configurator;
        _platformTools = platformTools;
        _statusProvider.OnStateChanged += OnStateChanged;
        SelectConfiguredProfile();
    }

    public ServiceStatus GetStatus()
    {
        var state = _statusProvider.GetCurrentState();
        var login = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        return new ServiceStatus(state.ConnectionStatus, _paused, state.ActiveProfile ?? state.SelectedProfile, login != null,
            login?.ErrorMessage?.ToString(), []);
    }

    /// <summary>
    /// The session's work stops: its sites and tunnels are suspended and its logic skips its
    /// passes until resumed.
    /// </summary>
    public async Task PauseAsync()
    {
        _paused = true;
        _platformTools.Pause = true;
        if (_statusProvider.CurrentSession is { ConnectionStatus: ConnectionStatus.Connected, IsSuspended: false } session)
        {
            await session.SuspendAsync();
        }

        Log.Info("Service paused");
    }

    public void Resume()
    {
        if (_statusProvider.CurrentSession is { IsSuspended: true } session)
        {
            session.Resume();
        }

        _paused = false;
        _platformTools.Pause = false;
        Log.Info("Service resumed");
    }

    public void OnConfigurationChanged()
    {
        SelectConfiguredProfile();
    }

    public void Dispose() => _statusProvider.OnStateChanged -= OnStateChanged;

    private void OnStateChanged(StateContract state) => SelectConfiguredProfile();

    private void SelectConfiguredProfile()
    {
        if (_configurator.ControllerUrl is not { } url)
        {
            return;
        }

        lock (_lock)
        {
            Profile profile;
            try
            {
                profile = Profile.FromLink(url.OriginalString);
            }
            catch (FormatException e)
            {
                Log.Error($"The configured profile link is not valid: {e.Message}");
                return;
            }

            var setupLogic = _statusProvider.SetupLogic;
            if (!setupLogic.Setup.Profiles.Any(p => p.Name == profile.Name && p.Link == profile.Link))
            {
                setupLogic.AddProfileFromLink(profile.Link);
            }
            else
            {
                setupLogic.SelectProfile(profile.Group ?? profile.Name);
            }
        }
    }
}
