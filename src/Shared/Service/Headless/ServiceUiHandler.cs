using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Service.Headless;

/// <summary>
/// Where the headless service stands, as the status command tells it.
/// </summary>
public record ServiceStatus(ConnectionStatus ConnectionStatus, bool Paused, string? Profile, bool WaitingForLogin,
    string? LoginError, IReadOnlyList<string> Sites, SessionLogic.ConnectedSitesStatus SitesUp);

/// <summary>
/// Plays the UI for the headless service: on every state change it keeps the configured profile
/// (added from the configured link) selected and answers the pending login action with the
/// configured credentials or certificate, once per action; a configuration change answers again,
/// or signs in again when the session was signed in with what changed. Pushed profile
/// configurations are applied without asking.
/// </summary>
public sealed class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurator;
    private readonly IPlatformTools _platformTools;
    private readonly object _lock = new();
    private readonly HashSet<string> _appliedActionIds = new();
    private string? _answeredActionId;
    private string? _signedInWith;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurator, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configurator = configurator;
        _platformTools = platformTools;
        _statusProvider.OnStateChanged += OnStateChanged;
        SelectConfiguredProfile();
    }

    /// <summary>
    /// What the service signs in with; a change of it signs in again.
    /// </summary>
    private string SignInKey
    {
        get
        {
            var credentials = _configurator.GetCredentials();
            var certificate = _configurator.GetAuthenticationCert();
            return string.Join("\n", credentials?.UserName, credentials?.Password, certificate?.Path, certificate?.Password,
                _configurator.PreferredAuthenticationCertificateName);
        }
    }

    public ServiceStatus GetStatus()
    {
        var state = _statusProvider.GetCurrentState();
        var login = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        var session = _statusProvider.CurrentSession as SessionLogic;
        var sites = session?.SessionDetailsHandler.Sites.Select(site => site.Name).Order().ToList() ?? [];
        var up = session is { ConnectionStatus: ConnectionStatus.Connected } && sites.Count > 0
            ? session.GetConnectedSites()
            : SessionLogic.ConnectedSitesStatus.None;
        return new ServiceStatus(state.ConnectionStatus, !_platformTools.ShouldIBeRunning, state.ActiveProfile ?? state.SelectedProfile,
            login != null, login?.ErrorMessage?.ToString(), sites, up);
    }

    /// <summary>
    /// The session's work stops: its sites and tunnels are suspended and its logic skips its
    /// passes until resumed.
    /// </summary>
    public async Task PauseAsync()
    {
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

        _platformTools.Pause = false;
        Log.Info("Service resumed");
    }

    /// <summary>
    /// The pending login action is answered anew; a session signed in with what changed signs out,
    /// forgetting its secrets, and signs in again with the new configuration.
    /// </summary>
    public void OnConfigurationChanged()
    {
        lock (_lock)
        {
            _answeredActionId = null;
            var pendingLogin = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction() != null;
            if (!pendingLogin && _signedInWith != null && _signedInWith != SignInKey &&
                _statusProvider.CurrentSession is { ConnectionStatus: not ConnectionStatus.Disconnected } session)
            {
                Log.Info("Sign-in configuration changed, signing in again");
                _signedInWith = null;
                session.Logout(true);
            }
        }

        OnStateChanged(_statusProvider.GetCurrentState());
    }

    public void Dispose() => _statusProvider.OnStateChanged -= OnStateChanged;

    private void OnStateChanged(StateContract state)
    {
        SelectConfiguredProfile();
        AnswerLogin();
        ApplyProfileConfigurations();
    }

    private void ApplyProfileConfigurations()
    {
        foreach (var action in _statusProvider.GetPendingConsumerActions())
        {
            bool isNew;
            lock (_lock)
            {
                isNew = action.Consumable is ProfileConfigurationUpdateConsumable && _appliedActionIds.Add(action.Id);
            }

            if (isNew)
            {
                _ = ApplyAsync(action, (ProfileConfigurationUpdateConsumable)action.Consumable!);
            }
        }
    }

    /// <summary>
    /// Applies the configuration and answers its action as the UI would.
    /// </summary>
    private async Task ApplyAsync(ConsumerAction action, ProfileConfigurationUpdateConsumable update)
    {
        try
        {
            Log.Info("Applying a pushed profile configuration");
            await update.ApplyAsync();
            if (_statusProvider.CurrentSession is not IUiSession session || !await session.RespondToUserActionAsync(action.Id, ""))
            {
                _statusProvider.RemovePendingConsumerActions(a => a == action);
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Log.Error($"Applying a pushed profile configuration failed: {e.Message}");
        }
    }

    private void AnswerLogin()
    {
        lock (_lock)
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
            if (action?.Consumable is not LoginRequest request || action.Id == _answeredActionId)
            {
                return;
            }

            _answeredActionId = action.Id;
            var answer = CreateAnswer(action);
            if (answer == null)
            {
                Log.Warn($"Sign-in at '{action.IdentityProviderName}' ({action.IdentityProviderKind}) waits for a configuration");
                return;
            }

            Log.Info($"Answering the sign-in at '{action.IdentityProviderName}' with the configured {action.IdentityProviderKind}");
            _signedInWith = SignInKey;
            request.Answer(answer);
        }
    }

    /// <summary>
    /// A provider not known yet shows as Credentials; with only a certificate configured, an empty
    /// answer lets the sign-in learn the provider and ask again in its kind.
    /// </summary>
    private LoginAnswer? CreateAnswer(LoginAction action) => action.IdentityProviderKind switch
    {
        IdentityProviderKind.Credentials when _configurator.GetCredentials() is { } credentials && !credentials.IsNullOrEmpty() =>
            new LoginAnswer { UserName = credentials.UserName, Password = credentials.Password },
        IdentityProviderKind.Credentials when ChooseCertificate() != null => new LoginAnswer(),
        IdentityProviderKind.Certificate when ChooseCertificate() is { } certificate =>
            new LoginAnswer { UserName = certificate.Thumbprint, Password = certificate.Password },
        _ => null
    };

    /// <summary>
    /// The certificate of the preferred name when the store has one, else the configured one.
    /// </summary>
    private SecureCertificate? ChooseCertificate()
    {
        var configured = _configurator.GetAuthenticationCert();
        var named = _configurator.GetLocalComputerCertificates().Find(c => c.Subject == _configurator.PreferredAuthenticationCertificateName);
        return named == null || named.Thumbprint == configured?.Thumbprint ? configured : named;
    }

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
