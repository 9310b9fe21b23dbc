using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Keeps the settings in settings.json under the data folder; every change is written at once,
/// through a temporary file so that a crash never leaves half a file.
/// </summary>
public class SettingsManager : ISettingsManager
{
    private readonly string _path;
    private readonly object _lock = new();
    private Values _values;

    public SettingsManager(string dataFolder, bool isService = false)
    {
        Directory.CreateDirectory(dataFolder);
        _path = Path.Combine(dataFolder, "settings.json");
        ScriptsPath = Path.Combine(dataFolder, "scripts");
        IsService = isService;
        _values = Load();
    }

    public bool IsService { get; }
    public string? ScriptsPath { get; }
    public TimeoutSettings TimeoutSettings => _values.TimeoutSettings;

    public List<string> DefaultProfiles { get => _values.DefaultProfiles; set => Update(v => v.DefaultProfiles = value); }
    public Uri? ControllerUrl { get => _values.ControllerUrl; set => Update(v => v.ControllerUrl = value); }
    public bool UseSafariForAuthentication { get => _values.UseSafariForAuthentication; set => Update(v => v.UseSafariForAuthentication = value); }
    public bool AutoStart { get => _values.AutoStart; set => Update(v => v.AutoStart = value); }
    public bool AutoSaml { get => _values.AutoSaml; set => Update(v => v.AutoSaml = value); }
    public bool KeepCredentials { get => _values.KeepCredentials; set => Update(v => v.KeepCredentials = value); }
    public bool PinCaching { get => _values.PinCaching; set => Update(v => v.PinCaching = value); }
    public bool HasPendingVersionUpdate { get => _values.HasPendingVersionUpdate; set => Update(v => v.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => _values.HasUserApproval; set => Update(v => v.HasUserApproval = value); }
    public string? Profile { get => _values.Profile; set => Update(v => v.Profile = value); }
    public string? ManagedAppConfig { get => _values.ManagedAppConfig; set => Update(v => v.ManagedAppConfig = value); }
    public bool NoIntroMessage { get => _values.NoIntroMessage; set => Update(v => v.NoIntroMessage = value); }
    public string? ConfirmedMessageOfTheDay { get => _values.ConfirmedMessageOfTheDay; set => Update(v => v.ConfirmedMessageOfTheDay = value); }

    public UiControllerSettingsContract? UiControllerSettings
    {
        get => _values.UiControllerSettings;
        set => Update(v => v.UiControllerSettings = value);
    }

    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => _values.ProfilesControlledByAdminCollectives;
        set => Update(v => v.ProfilesControlledByAdminCollectives = value?.ToList());
    }

    public void Wipe()
    {
        lock (_lock)
        {
            File.Delete(_path);
            _values = new Values();
        }
    }

    private Values Load()
    {
        if (!File.Exists(_path))
        {
            return new Values();
        }

        try
        {
            return File.ReadAllText(_path).ToObject<Values>();
        }
        catch (FormatException e)
        {
            Log.Error($"Settings file '{_path}' is unreadable, starting from defaults: {e.Message}");
            return new Values();
        }
    }

    private void Update(Action<Values> change)
    {
        lock (_lock)
        {
            change(_values);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, _values.ToJson(Serializer.IndentedJson));
            File.Move(temporary, _path, true);
        }
    }

    private sealed class Values
    {
        public TimeoutSettings TimeoutSettings { get; set; } = new();
        public List<string> DefaultProfiles { get; set; } = new();
        public Uri? ControllerUrl { get; set; }
        public bool UseSafariForAuthentication { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool HasPendingVersionUpdate { get; set; }
        public bool HasUserApproval { get; set; }
        public string? Profile { get; set; }
        public string? ManagedAppConfig { get; set; }
        public bool NoIntroMessage { get; set; }
        public string? ConfirmedMessageOfTheDay { get; set; }
        public UiControllerSettingsContract? UiControllerSettings { get; set; }
        public List<string>? ProfilesControlledByAdminCollectives { get; set; }
    }
}
