using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Changes the setup: profiles from links, the managed default profiles and the migration of an
/// older single-controller setting, the selection, profile-group failover and the profile
/// configurations that controllers push. For a profile group, SelectedProfile is the member in
/// use.
/// </summary>
public class SetupLogic
{
    /// <summary>
    /// How long a profile group stays on a fallback member before a token renewal tries the
    /// preferred (first) member again.
    /// </summary>
    private static readonly TimeSpan PreferredMemberRetryInterval = TimeSpan.FromMinutes(5);

    private readonly ISettingsManager _settings;
    private readonly ISecureStorage _storage;
    private readonly Func<ISessionLogic?> _currentSession;
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _storedConfigurations = new();
    private Profile? _activeMember;
    private List<string> _defaultsAdded = [];

    public SetupLogic(Setup setup, AppConfiguration appConfig, Func<ISessionLogic?> currentSession)
    {
        Setup = setup;
        _settings = appConfig.SettingsManager;
        _storage = appConfig.SecureStorage;
        _currentSession = currentSession;
        _storage.OnReload += ReloadProfiles;
        _settings.ProcessManagedAppConfig(_settings.ManagedAppConfig!, enforced: true);
    }

    /// <summary>
    /// Raised after the profiles or the selection changed.
    /// </summary>
    public event Action? OnSetupWillBeUpdated;

    public Setup Setup { get; }

    /// <summary>
    /// An older setting holds a single controller link that the next Process turns into a profile.
    /// </summary>
    public bool WillMigrate => _settings.ControllerUrl != null;

    public bool IsProfileGroup => Setup.Members(Setup.SelectedProfileName).Any(p => p.Group != null);

    public Profile? SelectedProfile
    {
        get
        {
            lock (_lock)
            {
                var members = Setup.Members(Setup.SelectedProfileName);
                if (_activeMember == null || !members.Contains(_activeMember))
                {
                    _activeMember = PickMember(members);
                }

                return _activeMember;
            }
        }
    }

    /// <summary>
    /// Brings in the migrated profile and the managed ones new to the default list (a removed one
    /// stays removed) and selects one if none is; true once a profile is selected.
    /// </summary>
    public bool Process(Time currentTime)
    {
        if (WillMigrate)
        {
            var link = _settings.ControllerUrl!.ToString();
            _settings.ControllerUrl = null;
            TryPut(link, "migrated");
        }

        var defaults = _settings.DefaultProfiles ?? new List<string>();
        foreach (var link in defaults.Except(_defaultsAdded))
        {
            TryPut(link, "managed");
        }

        _defaultsAdded = defaults;

        if (Setup.Members(Setup.SelectedProfileName).Count == 0 && Setup.Names.FirstOrDefault() is { } first)
        {
            Log.Info($"Selecting profile '{first}'");
            Setup.Select(first);
        }

        return SelectedProfile != null;
    }

    /// <exception cref="FormatException">The link is not a valid profile link.</exception>
    public Profile AddProfileFromLink(string link, bool select = true)
    {
        var profile = Profile.FromLink(link);
        Setup.Put(profile);
        Log.Info($"Added profile {profile.ToLogString()}");
        if (select)
        {
            Setup.Select(profile.Group ?? profile.Name);
        }

        OnSetupWillBeUpdated?.Invoke();
        return profile;
    }

    /// <summary>
    /// Removes the profile or profile group of that name, unless its controller has put it under
    /// the administrator's control.
    /// </summary>
    public bool RemoveProfile(string name)
    {
        var members = Setup.Members(name);
        var controlled = _settings.ProfilesControlledByAdminCollectives ?? [];
        if (members.Count == 0 || members.Any(p => controlled.Contains(p.Collective.Key)))
        {
            return false;
        }

        foreach (var member in members)
        {
            Setup.Remove(member);
        }

        _storage.RemoveCredentials(name);
        if (Setup.SelectedProfileName == name)
        {
            Setup.Select(null);
        }

        OnSetupWillBeUpdated?.Invoke();
        return true;
    }

    public bool SelectProfile(string name)
    {
        if (Setup.Members(name).Count == 0)
        {
            return false;
        }

        if (Setup.SelectedProfileName != name)
        {
            Setup.Select(name);
            OnSetupWillBeUpdated?.Invoke();
        }

        return true;
    }

    public void ReloadProfiles()
    {
        Setup.Load();
        OnSetupWillBeUpdated?.Invoke();
    }

    /// <summary>
    /// In a profile group, moves to the first member not found unavailable, or to the one found
    /// unavailable longest ago; the session of the selected profile follows on its next pass.
    /// </summary>
    public Task RefreshSelectedProfileAsync()
    {
        lock (_lock)
        {
            RecordSessionUnavailableAt();
            var next = PickMember(Setup.Members(Setup.SelectedProfileName));
            if (next != _activeMember)
            {
                Log.Info($"Selected profile moves from {_activeMember?.ToLogString()} to {next?.ToLogString()}");
                _activeMember = next;
            }
        }

        return Task.CompletedTask;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        var members = Setup.Members(Setup.SelectedProfileName);
        foreach (var member in members)
        {
            member.UnavailableAt = DateTimeOffset.MinValue;
        }

        if (_currentSession() is { } session && members.Contains(session.Profile))
        {
            session.UnavailableAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// The earliest time a member of the selected group was found unavailable; MinValue while
    /// any member is still available.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        RecordSessionUnavailableAt();
        return Setup.Members(Setup.SelectedProfileName).Select(p => p.UnavailableAt).DefaultIfEmpty(DateTimeOffset.MinValue).Min();
    }

    public bool IsFallbackMember(Profile profile) =>
        IsProfileGroup && Setup.Members(Setup.SelectedProfileName).FirstOrDefault() != profile;

    /// <summary>
    /// True on a fallback member when the preferred member's failure is old enough to try it again.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        RecordSessionUnavailableAt();
        var preferred = Setup.Members(Setup.SelectedProfileName).FirstOrDefault();
        return preferred != null && SelectedProfile != null && IsFallbackMember(SelectedProfile) &&
               DateTimeOffset.UtcNow - preferred.UnavailableAt >= PreferredMemberRetryInterval;
    }

    /// <summary>
    /// Stores a configuration pushed by a controller for ApplyProfileConfigurationsFromDiskAsync;
    /// false when it is the one in force or already stored, so nothing new needs applying.
    /// </summary>
    public bool StoreProfileConfiguration(ProfileSettingsContract? profileSettings, ConfiguringCollectiveIdentifier collective)
    {
        var controlled = (_settings.ProfilesControlledByAdminCollectives ?? []).Contains(collective.Key);
        var data = (profileSettings ?? new ProfileSettingsContract()).ToJson();
        lock (_lock)
        {
            var stored = _storedConfigurations.TryGetValue(collective.Key, out var pending) ? pending : null;
            if (stored == data || (stored == null && (profileSettings?.ControlledByAdmin ?? false) == controlled))
            {
                return false;
            }

            _storedConfigurations[collective.Key] = data;
        }

        _storage.StoreProfileConfiguration(collective.Key, data);
        return true;
    }

    /// <summary>
    /// Applies and forgets every stored configuration: a collective that controls its profiles
    /// keeps the user from removing them.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var controlled = (_settings.ProfilesControlledByAdminCollectives ?? []).ToList();
        List<(string, string)> configurations;
        lock (_lock)
        {
            configurations = _storage.GetAndDeleteProfileConfigurations().ToList();
            _storedConfigurations.Clear();
        }

        foreach (var (collective, data) in configurations)
        {
            try
            {
                var profileSettings = data.ToObject<ProfileSettingsContract>();
                controlled.Remove(collective);
                if (profileSettings.ControlledByAdmin)
                {
                    controlled.Add(collective);
                }

                Log.Info($"Applied profile configuration of '{collective}': controlled by admin {profileSettings.ControlledByAdmin}");
            }
            catch (FormatException e)
            {
                Log.Error($"Dropping unreadable profile configuration of '{collective}': {e.Message}");
            }
        }

        if (configurations.Count > 0)
        {
            _settings.ProfilesControlledByAdminCollectives = controlled;
            OnSetupWillBeUpdated?.Invoke();
        }

        return Task.CompletedTask;
    }

    private void TryPut(string link, string origin)
    {
        try
        {
            var profile = Profile.FromLink(link);
            if (Setup.Profiles.Any(p => p.Name == profile.Name && p.Link == profile.Link))
            {
                return;
            }

            Setup.Put(profile);
            Log.Info($"Added {origin} profile {profile.ToLogString()}");
        }
        catch (FormatException e)
        {
            Log.Error($"Ignoring {origin} profile link '{LogPackageHandler.TruncateProfileLink(link)}': {e.Message}");
        }
    }

    private static Profile? PickMember(IReadOnlyList<Profile> members) =>
        members.FirstOrDefault(p => p.UnavailableAt == DateTimeOffset.MinValue) ?? members.MinBy(p => p.UnavailableAt);

    /// <summary>
    /// The session of the member in use records its own failures; its profile takes them over.
    /// </summary>
    private void RecordSessionUnavailableAt()
    {
        if (_currentSession() is { } session)
        {
            session.Profile.UnavailableAt = session.UnavailableAt;
        }
    }
}
