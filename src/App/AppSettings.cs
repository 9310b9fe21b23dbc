/*
 * Holds the client's user-facing options and setup, with the multi-user flag fixed once at
 * construction.
 */
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        // True only when the native shim reports OK. The check runs on each construction and
        // cannot change afterwards, since the property has no setter.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
    }

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool KeepCredentials { get; set; }

    public bool PinCaching { get; set; }

    public ClientType ClientType { get; init; }

    public bool IsMultiUser { get; }

    public string? CryptoKey { get; set; }

    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }

    public Setup Setup { get; }

    public SwitchingProfileInformation? LastProfileSwitch { get; set; } = null;

    /// <summary>
    /// Prints only AutoStart and ClientType; the other properties, CryptoKey included, are left
    /// out.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}

public class SwitchingProfileInformation
{
    public ProfileSwitching? SwitchingStatus { get; set; } = null;
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.MinValue;
}
