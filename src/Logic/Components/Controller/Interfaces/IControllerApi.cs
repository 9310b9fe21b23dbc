using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The controller's calls as the sign-in and the session upkeep use them. Tokens land in the
/// token provider and certificates in the certificate provider.
/// </summary>
public interface IControllerApi
{
    bool IsInitialized { get; }

    /// <summary>Connects to the controller trusting only the given CA and checks its API version.</summary>
    void Initialize(ControllerUrl controllerUrl, string? caCert);

    /// <summary>Fetches the controller's CA certificate over a connection that trusts any server.</summary>
    string? FetchCaCertificate(ControllerUrl controllerUrl);

    /// <summary>Switches to the next CA certificate known for the controller; false when there is none.</summary>
    bool MigrateNextCaCertificate();

    ProviderNameObject? FetchIdentityProviderByName(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider);

    Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed otpSeed, string otp, Func<bool> isCanceled);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider);

    AuthorizationData UpdateEntitlementTokens();

    bool UpdateVpnCertificate();

    void CleanUp();
}

public interface IControllerLoginApi
{
    event Action OnCollectiveFailoverTriggered;

    bool IsControllerInitialized();

    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
        out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint);

    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    ProviderNameObject GetProviderDetails(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    Task<bool> IsDnsResponsive();

    void CleanUp();
}
