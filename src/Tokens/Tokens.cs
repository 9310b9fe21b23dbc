using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>The controller's claims token (a JWT): who signed in, until when.</summary>
public class ClaimsToken
{
    [JsonIgnore]
    public string Token { get; set; } = "";

    [JsonPropertyName("sub")]
    public string UserName { get; set; } = "";

    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    public DateTime Expires => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;
}

/// <summary>
/// Facts about this device and the answers to the controller's on-demand claims; sent unsigned
/// ("untrusted") with authorization.
/// </summary>
public class DeviceClaimsToken
{
    public string DeviceId { get; set; } = "";
    public Dictionary<string, object?> Claims { get; set; } = new();
    public Dictionary<string, object?> OnDemandClaims { get; set; } = new();

    public override string ToString() =>
        $"DeviceClaimsToken {DeviceId}: claims [{string.Join(", ", Claims.Keys)}], on-demand [{string.Join(", ", OnDemandClaims.Keys)}]";
}

public record AuthenticationData(
    ClaimsToken ClaimsToken,
    List<OnDemandClaimContract> OnDemandClaims,
    List<DeviceScriptChecksumContract> DeviceScriptChecksums,
    string? OnBoardingCookie,
    List<string> DnsServers,
    List<string> DnsSearchDomains,
    bool BlockLocalDns,
    bool EnforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract? PasswordWarning,
    int InactivityTimeoutMinutes,
    bool NetworkInactivityTimeoutEnabled);

public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();
    public string? MessageOfTheDay { get; init; }
    public ControllerDefinedClientSettings? ClientSettings { get; init; }
    public ProfileSettingsContract? ProfileSettings { get; init; }
    public string? HelpUrl { get; init; }
    public string? ClientUpdateUrl { get; init; }
    public bool ForceClientUpdate { get; init; }
    public string? TrustedNetworkCheckDnsSuffix { get; init; }

    /// <summary>Each site's entitlements, by site name.</summary>
    public Dictionary<string, SiteEntitlements> SiteEntitlements =>
        Tokens.ToDictionary(token => token.SiteInfo.Name, token => token.SiteEntitlements);
}

/// <summary>One site's entitlement token (a JWT the site's gateways check); Token is the raw JWT.</summary>
public class EntitlementToken
{
    [JsonIgnore]
    public string Token { get; set; } = "";

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    public DateTime Expires => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;
    public SiteInfo SiteInfo { get; set; } = new();
    public SiteEntitlements SiteEntitlements { get; set; } = new();
}

public class SiteInfo
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<GatewayInfo> Gateways { get; set; } = new();
    /// <summary>The API version the site's gateways speak on the control channel.</summary>
    public string ApiVersion { get; set; } = "";
    /// <summary>The user's client addresses in the site.</summary>
    public string? Ip4 { get; set; }
    public string? Ip6 { get; set; }
}

public class GatewayInfo
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public int Weight { get; set; } = 1;
}

public class SiteEntitlements
{
    public List<Entitlement> Entitlements { get; set; } = new();
}

public class Entitlement
{
    public string Name { get; set; } = "";
    public List<string> Hosts { get; set; } = new();
    public List<string> AppShortcuts { get; set; } = new();
}

public class Credentials
{
    public string? UserName { get; set; }
    public string? Password { get; set; }

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password);
}
