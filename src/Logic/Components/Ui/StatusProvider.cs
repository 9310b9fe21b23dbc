using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

public class ReadyParams
{
    public bool AutoLogin { get; init; }
    /// <summary>
    /// A null or empty value leaves secure storage untouched.
    /// </summary>
    public string? StoredSettingsBlob { get; init; }
}

/// <summary>
/// The hub between the logic and the UI: app settings, the setup, the session of the selected
/// profile (set by the session collection), the pending consumer actions and the state contract,
/// raised through OnStateChanged on every change.
/// </summary>
public class StatusProvider
{
    private readonly AppConfiguration _appConfig;
    private readonly List<ConsumerAction> _pendingActions = new();
    private readonly object _lock = new();

    public StatusProvider(AppSettings appSettings, AppConfiguration appConfig)
    {
        // The values held by the settings manager override those the passed AppSettings came with.
        var settings = appConfig.SettingsManager;
        AppSettings = appSettings;
        AppSettings.AutoStart = settings.AutoStart;
        AppSettings.AutoSaml = settings.AutoSaml;
        AppSettings.KeepCredentials = settings.KeepCredentials;
        AppSettings.PinCaching = settings.PinCaching;
        AppSettings.NoIntroMessage = settings.NoIntroMessage;
        _appConfig = appConfig;
        // Gets a getter, so the setup always sees the session current at each call, not the one at
        // construction.
        SetupLogic = new SetupLogic(appSettings.Setup, appConfig, () => CurrentSession);
        SetupLogic.OnSetupWillBeUpdated += SendCurrentState;
    }

    public event Action? OnReady;
    public event Action? OnCleanUpState;
    public event Action? OnShutdown;
    public event Action<StateContract>? OnStateChanged;

    public AppSettings AppSettings { get; }
    public SetupLogic SetupLogic { get; }
    public ISessionLogic? CurrentSession { get; set; }
    public bool IsProfileGroup => SetupLogic.IsProfileGroup;
    public bool ShouldAutoLogin { get; set; }

    public void Ready(ReadyParams readyParams)
    {
        Log.Info($"UI ready, auto-login {readyParams.AutoLogin}");
        ShouldAutoLogin = readyParams.AutoLogin;
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            _appConfig.SecureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
        }

        // The state goes out after the OnReady handlers have run, so it reflects what they
        // changed.
        OnReady?.Invoke();
        SendCurrentState();
    }

    public void CleanUpState() => OnCleanUpState?.Invoke();

    public void Shutdown() => OnShutdown?.Invoke();

    public void SendCurrentState() => OnStateChanged?.Invoke(GetCurrentState());

    public StateContract GetCurrentState()
    {
        // Read once, so the whole contract describes one session even if CurrentSession is
        // replaced meanwhile.
        var session = CurrentSession;
        var setup = AppSettings.Setup;
        // With no list, no profile counts as controlled by admin.
        var controlled = _appConfig.SettingsManager.ProfilesControlledByAdminCollectives ?? [];
        return new StateContract
        {
            Profiles = setup.Names.Select(name =>
            {
                var members = setup.Members(name);
                // Each setup name is expected to have at least one member. Whether the profile is
                // a group is decided by its first member.
                var isGroup = members[0].Group != null;
                return new ProfileContract
                {
                    Name = name,
                    Controller = isGroup ? null : members[0].ControllerUrl.ToString(),
                    Members = isGroup ? members.Select(m => m.Name).ToList() : null,
                    ControlledByAdmin = members.Any(m => controlled.Contains(m.Collective.Key))
                };
            }).ToList(),
            SelectedProfile = setup.SelectedProfileName,
            ActiveProfile = session?.Profile.Name,
            IsProfileGroup = IsProfileGroup,
            SetupCreated = setup.Created,
            ConnectionStatus = session?.ConnectionStatus ?? ConnectionStatus.Disconnected,
            Suspended = session?.IsSuspended ?? false,
            PendingActions = GetPendingConsumerActions().Select(ConsumerActionContract.FromAction).ToList(),
            Sites = (session as SessionLogic)?.SessionDetailsHandler.Sites ?? [],
            Settings = AppSettingsContract.FromAppSettings(AppSettings),
            ControllerSettings = session?.ClientSettings is { } clientSettings
                ? UiControllerSettingsContract.FromControllerSettings(clientSettings)
                : _appConfig.SettingsManager.UiControllerSettings,
            HelpUrl = session?.HelpUrl,
            LastProfileSwitch = AppSettings.LastProfileSwitch?.SwitchingStatus
        };
    }

    public IReadOnlyList<ConsumerAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            // Returns a copy, so callers enumerate it without holding the lock.
            return _pendingActions.ToList();
        }
    }

    public void AddPendingConsumerAction(ConsumerAction action)
    {
        lock (_lock)
        {
            _pendingActions.Add(action);
        }

        // The state is sent after the lock is released.
        SendCurrentState();
    }

    public void RemovePendingConsumerActions(Func<ConsumerAction, bool> match)
    {
        int removed;
        lock (_lock)
        {
            removed = _pendingActions.RemoveAll(action => match(action));
        }

        // No state is sent when nothing was removed.
        if (removed > 0)
        {
            SendCurrentState();
        }
    }

    /// <summary>Hands an external provider's callback URL to the action whose sign-in it answers; false when none.</summary>
    public bool CompleteExternalSignIn(string callbackUrl) =>
        GetPendingConsumerActions().Any(action => action.ExternalSignIn?.Complete(callbackUrl) == true);

    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        // Set both in memory and in the settings manager.
        _appConfig.SettingsManager.AutoStart = autoStart;
        SendCurrentState();
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        _appConfig.SettingsManager.AutoSaml = autoSaml;
        SendCurrentState();
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        _appConfig.SettingsManager.NoIntroMessage = noIntroMessage;
        SendCurrentState();
    }

    public void PortalIntroductionShown() => CurrentSession?.PortalBannerShown();

    public void ReloadWebProfiles() => SetupLogic.ReloadProfiles();

    public bool IsSessionFallback() => CurrentSession is { } session && SetupLogic.IsFallbackMember(session.Profile);

    public DateTimeOffset GetFirstUnavailableAtInGroup() => SetupLogic.GetFirstUnavailableAtInGroup();

    /// <summary>
    /// Stores a configuration a controller pushed, unless it is the one in force; applies it at
    /// once when forced or headless, else offers it to the user through the session.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract? profileSettings,
        ConfiguringCollectiveIdentifier collective, bool applyDirectly)
    {
        if (!SetupLogic.StoreProfileConfiguration(profileSettings, collective))
        {
            return;
        }

        // Headless clients always apply at once.
        if (applyDirectly || AppSettings.ClientType == ClientType.Headless)
        {
            await SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        }
        else if (CurrentSession is { } session)
        {
            // The session gets the apply step and decides when to run it.
            await session.HandleProfileConfigurationChangedAsync(SetupLogic.ApplyProfileConfigurationsFromDiskAsync);
        }
    }

    /// <summary>
    /// Writes the log file and what the session adds (LogExtraInfo) into one file in the temporary
    /// folder and returns its path.
    /// </summary>
    public string SaveLogs()
    {
        // A fresh temporary folder for the session's extra files. The finally block removes it
        // with its contents, even when writing fails.
        var extra = Directory.CreateTempSubdirectory("client-log-extra-");
        try
        {
            CurrentSession?.LogExtraInfo(extra.FullName);
            // The time down to milliseconds keeps saves made within the same second from sharing a
            // name.
            var output = Path.Combine(Path.GetTempPath(), $"client-logs-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            using var writer = new StreamWriter(output);
            // The main log comes first, then the extra files in name order. A null or missing path
            // is skipped, since File.Exists is false for it.
            var files = Directory.GetFiles(extra.FullName).Order().Prepend(Log.FilePath).Where(File.Exists);
            foreach (var file in files)
            {
                writer.WriteLine($"===== {Path.GetFileName(file)}");
                // FileShare.ReadWrite allows reading the log while the logger still holds it open
                // for writing.
                using var reader = new StreamReader(new FileStream(file!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                writer.WriteLine(reader.ReadToEnd());
            }

            Log.Info($"Logs saved to '{output}'");
            return output;
        }
        finally
        {
            extra.Delete(true);
        }
    }
}
