using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles (kept through ISecureStorage, each as its link and the order it was added in), the
/// selected profile or profile group (ISettingsManager.Profile) and the remember-me choice.
/// </summary>
public class Setup
{
    private readonly ISettingsManager _settings;
    private readonly ISecureStorage _storage;
    private readonly object _lock = new();
    private List<(Profile Profile, int Order)> _profiles = new();

    public Setup(ISettingsManager settings, ISecureStorage storage)
    {
        _settings = settings;
        _storage = storage;
        Load();
    }

    public bool Created => Profiles.Count > 0;

    public IReadOnlyList<Profile> Profiles
    {
        get
        {
            lock (_lock)
            {
                return _profiles.Select(p => p.Profile).ToList();
            }
        }
    }

    public string? SelectedProfileName => _settings.Profile;

    public bool RememberMe
    {
        get => _settings.KeepCredentials;
        set => _settings.KeepCredentials = value;
    }

    public void ClearRememberMe() => RememberMe = false;

    /// <summary>
    /// The names a user picks from: each profile group once, and each profile outside a group.
    /// </summary>
    public IReadOnlyList<string> Names => Profiles.Select(p => p.Group ?? p.Name).Distinct().ToList();

    /// <summary>
    /// The members of the group of that name in the order they were added, else the profile of
    /// that name, else nothing.
    /// </summary>
    public IReadOnlyList<Profile> Members(string? name)
    {
        if (name == null)
        {
            return [];
        }

        var profiles = Profiles;
        var group = profiles.Where(p => p.Group == name).ToList();
        return group.Count > 0 ? group : profiles.Where(p => p.Group == null && p.Name == name).ToList();
    }

    public void Load()
    {
        var loaded = new List<(Profile, int)>();
        foreach (var id in _storage.FetchProfileIds())
        {
            try
            {
                var stored = _storage.LoadProfile(id)!.ToObject<StoredProfile>();
                loaded.Add((Profile.FromLink(stored.Link), stored.Order));
            }
            catch (FormatException e)
            {
                Log.Error($"Skipping stored profile '{id}': {e.Message}");
            }
        }

        lock (_lock)
        {
            _profiles = loaded.OrderBy(p => p.Item2).ToList();
        }
    }

    /// <summary>
    /// Adds the profile, or replaces the one of the same name in its place.
    /// </summary>
    internal void Put(Profile profile)
    {
        lock (_lock)
        {
            var index = _profiles.FindIndex(p => p.Profile.Name == profile.Name);
            var order = index >= 0 ? _profiles[index].Order : _profiles.Select(p => p.Order + 1).DefaultIfEmpty(0).Max();
            if (index >= 0)
            {
                _profiles[index] = (profile, order);
            }
            else
            {
                _profiles.Add((profile, order));
            }

            _storage.StoreProfile(profile.Name, new StoredProfile(profile.Link, order).ToJson());
        }
    }

    internal void Remove(Profile profile)
    {
        lock (_lock)
        {
            _profiles.RemoveAll(p => p.Profile == profile);
            _storage.RemoveProfile(profile.Name);
        }
    }

    internal void Select(string? name) => _settings.Profile = name;

    private record StoredProfile(string Link, int Order);
}
