/*
 * Contract for the client's persisted settings, serialized under fixed JSON property names. Its
 * default methods apply a managed app configuration and keep a per-collective record of confirmed
 * messages of the day. Many properties default to returning false or null and ignoring writes, so
 * these methods only have a lasting effect when an implementer overrides the properties they
 * touch.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// Static fields, not constants, holding the reserved keys of the managed configuration; each
    /// starts with the ag_ prefix that ManagedAppConfigDeviceClaims filters out.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";

    [JsonPropertyName(nameof(IsWeb))] public bool IsWeb => false;

    [JsonPropertyName(nameof(IsService))] public bool IsService => false;

    [JsonPropertyName(nameof(DefaultRememberMe))]
    public bool DefaultRememberMe => false;

    [JsonPropertyName("TimeoutSettings")] TimeoutSettings TimeoutSettings { get; }

    [JsonPropertyName("DefaultProfiles")]
    public List<string> DefaultProfiles
    {
        get => null!;
        set { }
    }

    [JsonPropertyName("ControllerUrl")] Uri? ControllerUrl { get; set; }

    public bool UseSafariForAuthentication
    {
        get => false;
        set { }
    }

    [JsonPropertyName("ScriptsPath")] string? ScriptsPath { get; }

    [JsonPropertyName("AutoStart")] bool AutoStart { get; set; }

    [JsonPropertyName("AutoSaml")] bool AutoSaml { get; set; }

    [JsonPropertyName("KeepCredentials")]
    public bool KeepCredentials
    {
        get => false;
        set { }
    }

    [JsonPropertyName("PinCaching")] public bool PinCaching
    {
        get => false;
        set { }
    }

    [JsonPropertyName("HasPendingVersionUpdate")]
    bool HasPendingVersionUpdate { get; set; }

    [JsonPropertyName("HasUserApproval")] bool HasUserApproval { get; set; }

    public bool AreScriptsDisabled => false;

    [JsonPropertyName("Profile")] string? Profile { get; set; }

    public string? PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("ManagedAppConfig")]
    public string? ManagedAppConfig
    {
        get => null;
        set { }
    }

    [JsonPropertyName("UiControllerSettings")]
    public UiControllerSettingsContract? UiControllerSettings
    {
        get => null;
        set { }
    }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }

    public bool NoIntroMessage
    {
        get => false;
        set { }
    }

    /// <summary>
    /// Returns every non-reserved entry of the stored managed configuration; for example,
    /// {"ag_url":"u","site":"x"} gives {site: x}. The prefix test is case-sensitive, so AG_x is
    /// kept. A null or empty config gives an empty dictionary, and only FormatException is caught.
    /// </summary>
    public Dictionary<string, object> ManagedAppConfigDeviceClaims()
    {
        var dict = new Dictionary<string, object>();
        var managedAppConfig = ManagedAppConfig;
        if (!string.IsNullOrEmpty(managedAppConfig))
            try
            {
                var json = managedAppConfig.ToObject<Dictionary<string, string>>();
                foreach (var key in json.Keys)
                    if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        dict.Add(key, json[key]);
            }
            catch (FormatException formatException)
            {
                Log.Error($"Error while loading managed app config: {formatException}");
            }

        return dict;
    }

    public bool ProtectionProfileMode => false;

    public void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }

            Log.Info("Found managed app config.");
            // Unless enforced, a config identical to the stored one is not parsed again, so
            // properties changed since then keep their values.
            if (!enforced && provisionedConfig == ManagedAppConfig) return;
            var json = provisionedConfig.ToObject<Dictionary<string, string>>();
            Log.Info("App config keys: " + string.Join(", ", json.Keys));

            // Becomes true only for a present, non-empty value equal to true in any letter case. A
            // missing key sets it back to false.
            UseSafariForAuthentication = json.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var str) &&
                                         !string.IsNullOrEmpty(str) && str.Equals("true", StringComparison.OrdinalIgnoreCase);

            if (json.TryGetValue(ManagedAppConfigControllerUrl, out var profileLinks) &&
                !string.IsNullOrEmpty(profileLinks))
            {
                // The ag_url value is split on semicolons: a;b gives [a, b], and a trailing
                // separator adds an empty entry. Without the key, DefaultProfiles is left
                // unchanged.
                DefaultProfiles = profileLinks.Split(";").ToList();
                Log.Info("Found managed profile links: " +
                         string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
            }

            // The config is stored last so that a parse failure leaves the previous one in place.
            ManagedAppConfig = provisionedConfig;
        }
        catch (Exception e)
        {
            Log.Error($"Invalid managed app config: {e}");
        }
    }

    void Wipe();

    /// <summary>
    /// Parses currentJson as a string map, or starts from an empty one when it is null, sets the
    /// key and serializes the whole map again. {"A":"1"} with B and 2 gives {"A":"1","B":"2"}, and
    /// an existing key is overwritten.
    /// </summary>
    public string AddOrUpdateSetting(string? currentJson, string key, string value)
    {
        var currentSettings = currentJson?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        if (currentSettings.ContainsKey(key))
            currentSettings[key] = value;
        else
            currentSettings.TryAdd(key, value);

        return currentSettings.ToJson();
    }

    void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        var currentSettings = ConfirmedMessageOfTheDay;
        ConfirmedMessageOfTheDay = AddOrUpdateSetting(currentSettings, collective, message);
    }

    bool IsConfirmedMessageOfTheDay(string collective, string message)
    {
        var currentSettings = ConfirmedMessageOfTheDay;
        // True only when a map is stored, it contains the collective, and the message matches
        // exactly. With the default ConfirmedMessageOfTheDay this is always false.
        return currentSettings?.ToObject<Dictionary<string, string>>()?.TryGetValue(collective, out var retrievedMotd) ==
               true && message == retrievedMotd;
    }

    public string? ConfirmedMessageOfTheDay
    {
        get => null;
        set { }
    }
}
