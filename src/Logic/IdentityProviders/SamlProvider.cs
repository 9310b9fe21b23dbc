using System.Security.Cryptography;
using System.Web;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an external identity provider (SAML, or OpenID Connect) in a browser: the UI
/// opens the sign-in URL, the provider redirects to <see cref="CallbackUrl"/>, and the UI hands that
/// URL back. Its assertion (SAML response or ID token) counts for one sign-in, as the controller
/// takes each only once; an OIDC refresh token, kept through the secure storage, signs in again
/// without the browser until it is refused or the user signs out.
/// </summary>
public class SamlProvider(ProviderNameObject contract) : IdentityProvider(contract), IRememberMe
{
    /// <summary>The UI registers this scheme and hands each such URL to setMimeUrl.</summary>
    public const string CallbackUrl = "client-auth://external-sign-in";

    private readonly string? _authenticationUrl = contract.AuthenticationUrl;
    private ISecureStorage? _storage;
    private string? _state;
    private string? _samlResponse;
    private string? _idToken;
    private string? _refreshToken;

    public bool RememberMe => _refreshToken != null;

    public override bool RequireUiAction => !HasAssertion && _refreshToken == null;

    public bool HasAssertion => _samlResponse != null || _idToken != null;

    /// <summary>Takes the refresh token kept in the storage, and keeps the ones to come there.</summary>
    public void UseStorage(ISecureStorage storage)
    {
        _storage = storage;
        _refreshToken = storage.FetchOidcRefreshToken(Name);
    }

    /// <summary>
    /// A new sign-in URL for the browser. A user switch first forgets the previous user and asks the
    /// provider to prompt for the user rather than reuse its own session.
    /// </summary>
    /// <exception cref="ErrorMessageException">The controller names no sign-in page for the provider.</exception>
    public string StartSignIn(bool switchUser)
    {
        if (string.IsNullOrEmpty(_authenticationUrl))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        if (switchUser)
        {
            ForgetSecrets();
            UserName = "";
        }

        _state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        return $"{_authenticationUrl}?redirect_uri={Uri.EscapeDataString(CallbackUrl)}&state={_state}{(switchUser ? "&prompt=login" : "")}";
    }

    /// <summary>Takes the provider's answer from the callback URL; false when it answers no sign-in of this provider.</summary>
    public bool AcceptCallback(string url)
    {
        var callback = new Uri(CallbackUrl);
        if (_state == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != callback.Scheme || uri.Host != callback.Host)
        {
            return false;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        if (query["state"] != _state || query["SAMLResponse"] == null && query["id_token"] == null)
        {
            return false;
        }

        _state = null;
        _samlResponse = query["SAMLResponse"];
        _idToken = query["id_token"];
        if (query["refresh_token"] is { } refreshToken)
        {
            SetRefreshToken(refreshToken);
        }

        return true;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = new LoginContract
        {
            ProviderName = Name, SamlResponse = _samlResponse, IdToken = _idToken,
            RefreshToken = _samlResponse == null && _idToken == null ? _refreshToken : null, Device = deviceInfo
        };
        DiscardToken(false);
        return contract;
    }

    /// <summary>The answer to a remedy's enter-password request, from the callback just accepted.</summary>
    public EnterPasswordInfo CreateEnterPasswordInfo(RemedyProperties remedyProperties)
    {
        var info = new EnterPasswordInfo(remedyProperties, null, _samlResponse, _idToken);
        DiscardToken(false);
        return info;
    }

    public override void ForgetSecrets() => DiscardToken(true);

    public override void DiscardToken(bool forgetSecrets)
    {
        _samlResponse = _idToken = null;
        if (forgetSecrets)
        {
            SetRefreshToken(null);
        }
    }

    private void SetRefreshToken(string? refreshToken)
    {
        _refreshToken = refreshToken;
        if (refreshToken == null)
        {
            _storage?.RemoveOidcRefreshToken(Name);
        }
        else
        {
            _storage?.StoreOidcRefreshToken(Name, refreshToken);
        }
    }
}
