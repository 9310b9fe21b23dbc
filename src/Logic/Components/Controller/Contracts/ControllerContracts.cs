using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's answer to every authentication call. Lists default to empty, because older
/// controllers leave out the parts they do not know.
/// </summary>
public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; } = "";
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    public List<string> VerifiedDnsNamesJwts { get; set; } = new();
    public string? OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; } = new();
    public List<string> DnsSearchDomains { get; set; } = new();
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

/// <summary>A claim the controller asks the device to evaluate; "runScript" runs a device script.</summary>
public class OnDemandClaimContract
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public List<string> Args { get; set; } = new();
}

public class DeviceScriptChecksumContract
{
    public string Name { get; set; } = "";
    /// <summary>Lowercase hex SHA-256 of the script's content.</summary>
    public string Checksum { get; set; } = "";
}

public class DeviceScriptFileContract
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = new();
}

/// <summary>Entitlement tokens (JWTs, one per site) and the settings that come with them.</summary>
public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = new();
    public string? MessageOfTheDay { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
}

public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
}

/// <summary>Type is "Secret", "RadiusChallenge", "Push" or "Fido2"; anything else means no new seed.</summary>
public class OtpInitializationResponseContract
{
    public string? Type { get; set; }
    public string? Secret { get; set; }
    public string? Barcode { get; set; }
    public string? OtpAuthUrl { get; set; }
    public string? InputType { get; set; }
    public string? ResponseMessage { get; set; }
    public string? State { get; set; }
    public string? Challenge { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public bool IsRegistrationFlow { get; set; }
}

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }
    public string? ProviderId { get; set; }
}

/// <summary>
/// What an identity provider sends to sign in: a password, an external provider's assertion (SAML
/// response, ID token, or an OIDC refresh token instead), or data signed with a certificate's key.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? SignedData { get; set; }
    public DeviceInfo? Device { get; set; }
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
}

public class OnBoardingOtp
{
    public string? Otp { get; set; }
    public string? State { get; set; }
}

public class OtpContract
{
    public string? ClaimSuffix { get; set; }
    public string? Otp { get; set; }
    public Guid ProviderId { get; set; }
}

public class EnterPasswordContract
{
    public string? ClaimSuffix { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public string? SignedData { get; set; }
    public string? Password { get; set; }
    public string? ProviderId { get; set; }
}

/// <summary>PublicKey holds the PEM of a PKCS#10 certificate signing request.</summary>
public class PublicKeyContract
{
    public string PublicKey { get; set; } = "";
}

/// <summary>Certificate holds a PEM certificate.</summary>
public class CertificateContract
{
    public string? Certificate { get; set; }
}

public class PasswordWarningContract
{
    public string Message { get; set; } = "";
    public DateTime Expires { get; set; }
}
