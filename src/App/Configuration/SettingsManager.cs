using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Keeps the settings in settings.json under the data folder; every change is written at once,
/// through a temporary file so that a crash never leaves half a file.
/// </summary>
public class SettingsManager : ISettingsManager
{
    private readonly JsonFile<Values> _file;

    public SettingsManager(string dataFolder, bool isService = false)
    {
        Directory.CreateDirectory(dataFolder);
        _file = new JsonFile<Values>(Path.Combine(dataFolder, "settings.json"));
        ScriptsPath = Path.Combine(dataFolder, "scripts");
        IsService = isService;
    }

    public bool IsService { get; }
    public string? ScriptsPath { get; }
    public TimeoutSettings TimeoutSettings => _file.Value.TimeoutSettings;

    public List<string> DefaultProfiles { get => _file.Value.DefaultProfiles; set => _file.Update(v => v.DefaultProfiles = value); }
    public Uri? ControllerUrl { get => _file.Value.ControllerUrl; set => _file.Update(v => v.ControllerUrl = value); }
    public bool UseSafariForAuthentication { get => _file.Value.UseSafariForAuthentication; set => _file.Update(v => v.UseSafariForAuthentication = value); }
    public bool AutoStart { get => _file.Value.AutoStart; set => _file.Update(v => v.AutoStart = value); }
    public bool AutoSaml { get => _file.Value.AutoSaml; set => _file.Update(v => v.AutoSaml = value); }
    public bool KeepCredentials { get => _file.Value.KeepCredentials; set => _file.Update(v => v.KeepCredentials = value); }
    public bool PinCaching { get => _file.Value.PinCaching; set => _file.Update(v => v.PinCaching = value); }
    public bool HasPendingVersionUpdate { get => _file.Value.HasPendingVersionUpdate; set => _file.Update(v => v.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => _file.Value.HasUserApproval; set => _file.Update(v => v.HasUserApproval = value); }
    public string? Profile { get => _file.Value.Profile; set => _file.Update(v => v.Profile = value); }
    public string? ManagedAppConfig { get => _file.Value.ManagedAppConfig; set => _file.Update(v => v.ManagedAppConfig = value); }
    public bool NoIntroMessage { get => _file.Value.NoIntroMessage; set => _file.Update(v => v.NoIntroMessage = value); }
    public string? ConfirmedMessageOfTheDay { get => _file.Value.ConfirmedMessageOfTheDay; set => _file.Update(v => v.ConfirmedMessageOfTheDay = value); }

    public UiControllerSettingsContract? UiControllerSettings
    {
        get => _file.Value.UiControllerSettings;
        set => _file.Update(v => v.UiControllerSettings = value);
    }

    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => _file.Value.ProfilesControlledByAdminCollectives;
        set => _file.Update(v => v.ProfilesControlledByAdminCollectives = value?.ToList());
    }

    public void Wipe() => _file.Delete();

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
