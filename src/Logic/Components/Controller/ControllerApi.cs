using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller as a session uses it: one connection that trusts only the controller's CA,
/// the tokens it issues kept in the token provider and the certificates in the certificate
/// provider.
/// </summary>
public class ControllerApi(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, DeviceClaimsHandler deviceClaimsHandler, ISecureStorage secureStorage)
    : IControllerApi, IDisposable
{
    private ControllerUrl? _controllerUrl;
    private RestFetcher? _restFetcher;
    private ControllerFetcher? _fetcher;
    private string? _apiVersion;
    private IdentityProvider? _identityProvider;
    private DeviceClaimsToken? _deviceClaimsToken;
    private ClaimsToken? _remedyClaimsToken;

    public event Action<ProfileSettingsContract>? OnForceProfileSettings;

    public bool IsInitialized => _fetcher != null && _apiVersion != null;

    /// <summary>The addresses the controller says clients may reach it at.</summary>
    public List<string>? ClientConnections { get; set; }

    public void Initialize(ControllerUrl controllerUrl, string? caCert)
    {
        _controllerUrl = controllerUrl;
        Connect(caCert);
        var discovery = Discover();
        if (Version.Numeric(discovery.ApiVersion) < Version.Numeric(Constants.Api.MinimumApiVersion))
        {
            throw new ApiVersionIncompatibleException($"Controller API version {discovery.ApiVersion} is below {Constants.Api.MinimumApiVersion}.");
        }

        UpdateApiVersion(discovery.ApiVersion);
        Log.Info($"Controller '{controllerUrl}' speaks API version {discovery.ApiVersion}.");
    }

    public string? FetchCaCertificate(ControllerUrl controllerUrl)
    {
        using var fetcher = new ControllerFetcher(new RestFetcher(controllerUrl.Url, null), controllerUrl.Url.Host);
        return fetcher.GetCaCertificate();
    }

    public bool MigrateNextCaCertificate()
    {
        var next = _controllerUrl == null ? null : certificateProvider.MigrateNextCaCertificate();
        if (next == null)
        {
            return false;
        }

        Initialize(_controllerUrl!, next);
        return true;
    }

    /// <summary>Reconnects with the CA in use when the connection was cleaned up.</summary>
    public Task<DiscoveryResponse> GetDiscoveryAsync() => Task.Run(() =>
    {
        if (_fetcher == null)
        {
            Connect(certificateProvider.CaCertificate);
        }

        return Discover();
    });

    public void UpdateApiVersion(string apiVersion)
    {
        _apiVersion = apiVersion;
        _restFetcher!.ApiVersion = apiVersion;
    }

    public ProviderNameObject? FetchIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider) => Task.Run(() => Authenticate(identityProvider));

    /// <summary>
    /// Renews the claims token: refreshed while it is still accepted, else a new sign-in with the
    /// identity provider; also a sign-in when the provider needs the user or holds an assertion,
    /// which means the user answered a renewal.
    /// </summary>
    /// <exception cref="ClaimsTokenExpiredException">The controller refuses the token and the credentials.</exception>
    /// <exception cref="UnknownUserException">The controller does not know the user.</exception>
    /// <exception cref="CryptographicCachedPinException">The hardware token cannot sign.</exception>
    public Task<PostAuthenticationResponse> PostAuthenticationAsync(IdentityProvider identityProvider) => Task.Run(() =>
    {
        try
        {
            if (tokenProvider.ClaimsToken != null && tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                !identityProvider.RequireUiAction && identityProvider is not SamlProvider { HasAssertion: true })
            {
                try
                {
                    tokenProvider.ClaimsToken = Fetcher.RefreshClaimsToken(CurrentClaimsToken).Token;
                    // The sign-in's password warning is kept, so that its action stays until answered.
                    return new PostAuthenticationResponse(LoginFlowType.LoggedIn, null, tokenProvider.AuthenticationData?.PasswordWarning);
                }
                catch (HttpUnauthorizedException e)
                {
                    Log.Info($"Claims token refresh refused ({e.Message}); signing in again.");
                }
            }

            return Authenticate(identityProvider);
        }
        catch (HttpUnauthorizedException e) when (e.Body.ToObject<RefusalContract>().Reason == "UnknownUser")
        {
            throw new UnknownUserException(e.Message);
        }
        catch (HttpUnauthorizedException e)
        {
            throw new ClaimsTokenExpiredException(e.Message);
        }
        catch (HttpPreconditionFailedException e) when (e.Body.ToObject<OnBoardingRestErrorContract>().OtpRequired)
        {
            return new PostAuthenticationResponse(LoginFlowType.Mfa, e.Body.ToObject<OnBoardingRestErrorContract>(), null);
        }
        catch (CryptographicException e) when (!string.IsNullOrEmpty(identityProvider.PKCS11DevicePath))
        {
            throw new CryptographicCachedPinException(e.Message, e);
        }
    });

    /// <exception cref="ErrorMessageException">The controller refuses the code or the push, as it says.</exception>
    public Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed otpSeed, string otp, Func<bool> isCanceled) =>
        Task.Run(() =>
        {
            var (state, timeout) = otpSeed switch
            {
                RadiusChallenge challenge => (challenge.State, challenge.Timeout),
                PushOtp push => (null, push.Timeout),
                _ => ((string?)null, 0)
            };
            if (isCanceled())
            {
                return null;
            }

            var claimsToken = tokenProvider.ClaimsToken == null ? null : CurrentClaimsToken;
            AuthenticationData authentication;
            try
            {
                authentication = Fetcher.OnBoardWithOtp(identityProvider, claimsToken, DeviceInfo, otp, state, timeout);
            }
            catch (HttpUnauthorizedException e)
            {
                throw new ErrorMessageException(e.Message, e.StatusCode);
            }

            // A code answered after the user gave up is not used.
            return isCanceled() ? null : Keep(identityProvider, authentication);
        });

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider) => Fetcher.InitializeOnBoardingOtpSeed(identityProvider, DeviceInfo);

    /// <summary>A claims token that also carries the claim a gateway's remedy asks for, given the password again.</summary>
    public Task<string> GetEnterPasswordClaimsTokenAsync(EnterPasswordInfo info) => Task.Run(() => Remedy(Fetcher.GetEnterPasswordClaimsToken(RemedyBase, info)));

    /// <summary>A claims token that also carries the claim a gateway's remedy asks for, given a one-time code.</summary>
    public Task<string> GetOtpClaimsTokenAsync(OtpRequestInformation info) => Task.Run(() => Remedy(Fetcher.GetOtpAuthenticationClaimsToken(RemedyBase, info)));

    public AuthorizationData UpdateEntitlementTokens() => UpdateEntitlementTokensAsync().GetAwaiter().GetResult();

    /// <exception cref="InvalidClaimsTokenException">There is no claims token to authorize with.</exception>
    public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
    {
        var claimsToken = CurrentClaimsToken;
        var authorizationData = await Task.Run(() =>
        {
            _deviceClaimsToken ??= deviceClaimsHandler.CreateDeviceClaimsToken(tokenProvider.AuthenticationData, names => Fetcher.DownloadScripts(claimsToken, names));
            return Fetcher.Authorize(claimsToken, _deviceClaimsToken);
        });
        if (authorizationData.ProfileSettings is { Force: true } profileSettings)
        {
            OnForceProfileSettings?.Invoke(profileSettings);
        }

        await tokenProvider.UpdateEntitlementTokensAsync(authorizationData);
        return authorizationData;
    }

    /// <summary>Answers the on-demand claims again and authorizes with them.</summary>
    public async Task UpdateDeviceClaimsAsync()
    {
        _deviceClaimsToken = null;
        await UpdateEntitlementTokensAsync();
    }

    public bool UpdateVpnCertificate()
    {
        var claimsToken = CurrentClaimsToken;
        var certificate = Fetcher.SignVpnCertificate(claimsToken, certificateProvider.CreateVpnCertificateRequest(claimsToken.UserName));
        if (string.IsNullOrEmpty(certificate))
        {
            return false;
        }

        certificateProvider.StoreVpnCertificate(certificate);
        return true;
    }

    /// <summary>Keeps the controller's next CA, so that the switch to it can be followed; false when it has none.</summary>
    public async Task<bool> UpdateNextCaCertificateAsync()
    {
        var claimsToken = CurrentClaimsToken;
        var next = await Task.Run(() => Fetcher.GetNextCaCertificate(claimsToken));
        if (string.IsNullOrEmpty(next))
        {
            return false;
        }

        if (next != certificateProvider.CaCertificate)
        {
            certificateProvider.StoreNextCaCertificate(next);
        }

        return true;
    }

    /// <summary>The controller's clock minus this device's, measured against the middle of the round trip.</summary>
    public async Task<TimeSpan> GetTimeShiftAndSetClientDateTimeAsync()
    {
        var sent = DateTime.UtcNow;
        var time = await Task.Run(() => Request<TimeResponse>("GET:/time"));
        var shift = time.DateTime.ToUniversalTime() - (sent + (DateTime.UtcNow - sent) / 2);
        Log.Info($"Controller clock is {shift.TotalSeconds:F1} s ahead of this device.");
        return shift;
    }

    public void Logout()
    {
        if (_fetcher != null && tokenProvider.ClaimsToken != null)
        {
            _fetcher.Logout(CurrentClaimsToken);
        }
    }

    /// <summary>Drops the connection; the controller's address is kept for reconnecting.</summary>
    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
        _restFetcher = null;
        _apiVersion = null;
        _deviceClaimsToken = null;
        ClientConnections = null;
    }

    public void Dispose() => CleanUp();

    private DeviceInfo DeviceInfo => deviceClaimsHandler.DeviceInfo;

    /// <summary>The last remedy's token while unexpired, so that the claims of an entitlement's remedies add up.</summary>
    private ClaimsToken RemedyBase => _remedyClaimsToken is { } token && token.Expires > DateTime.UtcNow ? token : CurrentClaimsToken;

    private string Remedy(ClaimsToken token) => (_remedyClaimsToken = token).Token;

    private ClaimsToken CurrentClaimsToken =>
        tokenProvider.ClaimsToken is { } token ? TokenParser.ParseClaimsToken(token) : throw new InvalidClaimsTokenException("There is no claims token; sign in first.");

    /// <summary>
    /// The connection; after a refusal of the CA in use (NextCaCert), first moved to the next CA,
    /// after which the VPN certificate must be issued again.
    /// </summary>
    private ControllerFetcher Fetcher
    {
        get
        {
            if (certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert && MigrateNextCaCertificate())
            {
                certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }

            return _fetcher ?? throw new IOException("The controller is not connected.");
        }
    }

    /// <summary>Never without a CA: a connection trusting any server is only for fetching the CA.</summary>
    private void Connect(string? caCert)
    {
        if (string.IsNullOrEmpty(caCert))
        {
            throw new CertificateInvalidException($"No CA certificate is known for '{_controllerUrl}'.", true);
        }

        _fetcher?.Dispose();
        _restFetcher = new RestFetcher(_controllerUrl!.Url, caCert);
        _fetcher = new ControllerFetcher(_restFetcher, _controllerUrl.Url.Host);
        _fetcher.Connect();
        _apiVersion = null;
    }

    private DiscoveryResponse Discover() =>
        Request<DiscoveryResponse>(_identityProvider == null ? "GET:/discovery" : $"GET:/discovery?providerName={Uri.EscapeDataString(_identityProvider.Name)}");

    private T Request<T>(string location) where T : new()
    {
        try
        {
            return _restFetcher!.Fetch<T, object?>(location, null);
        }
        catch (HttpNotAcceptableException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    private PostAuthenticationResponse Authenticate(IdentityProvider identityProvider)
    {
        var cookie = secureStorage.FetchOnBoardingCookie(OnBoardingCookieKey(identityProvider));
        return Keep(identityProvider, Fetcher.GetClaimsToken(identityProvider, DeviceInfo, null, cookie));
    }

    private PostAuthenticationResponse Keep(IdentityProvider identityProvider, AuthenticationData authentication)
    {
        _identityProvider = identityProvider;
        if (!string.IsNullOrEmpty(authentication.OnBoardingCookie))
        {
            secureStorage.StoreOnBoardingCookie(OnBoardingCookieKey(identityProvider), authentication.OnBoardingCookie);
        }

        _deviceClaimsToken = null;
        _remedyClaimsToken = null;
        tokenProvider.UpdateAuthentication(authentication);
        return new PostAuthenticationResponse(LoginFlowType.LoggedIn, null, authentication.PasswordWarning);
    }

    private record RefusalContract(string? Reason);

    private string OnBoardingCookieKey(IdentityProvider identityProvider) => $"{_controllerUrl?.Url.Authority}/{identityProvider.Name}/{identityProvider.UserName}";
}
