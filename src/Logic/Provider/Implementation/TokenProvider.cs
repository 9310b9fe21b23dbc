using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider.Implementation;

public class TokenProvider : ITokenProvider
{
    /// <summary>How long before its expiry a token counts as Expiring and is renewed; at most half its lifetime since received.</summary>
    public static readonly TimeSpan ExpiringMargin = TimeSpan.FromMinutes(5);

    private ClaimsToken? _claimsToken;
    private TokenValidity _claimsTokenValidity;
    private TokenValidity _entitlementTokensValidity;
    private bool _claimsTokenExpiredRaised;
    private DateTime _claimsTokenReceived, _entitlementTokensReceived;

    public event Action<ClaimsToken>? OnClaimsTokenUpdated;
    public event Action? OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    public TokenValidity ClaimsTokenValidity
    {
        get
        {
            if (_claimsToken == null)
            {
                return TokenValidity.Expired;
            }

            // An Expired or Expiring set from outside sticks until the next token replaces it,
            // even if the token's time says Valid.
            var validity = Worst(_claimsTokenValidity, ValidityAt(_claimsToken.Expires, _claimsTokenReceived));
            // Reading this property is what raises OnClaimsTokenExpired, at most once per token.
            // Setting a new token allows it again.
            if (validity == TokenValidity.Expired && !_claimsTokenExpiredRaised)
            {
                _claimsTokenExpiredRaised = true;
                Log.Info("Claims token has expired.");
                OnClaimsTokenExpired?.Invoke();
            }

            return validity;
        }
        set => _claimsTokenValidity = value;
    }

    public TokenValidity EntitlementTokensValidity
    {
        get => AuthorizationData == null
            ? TokenValidity.Expired
            : Worst(_entitlementTokensValidity, AuthorizationData.Tokens.Select(token => ValidityAt(token.Expires, _entitlementTokensReceived)).DefaultIfEmpty(TokenValidity.Valid).Max());
        set => _entitlementTokensValidity = value;
    }

    public string? ClaimsToken
    {
        get => _claimsToken?.Token;
        set => SetClaimsToken(value == null ? null : TokenParser.ParseClaimsToken(value));
    }

    public AuthenticationData? AuthenticationData { get; private set; }

    public AuthorizationData? AuthorizationData { get; set; }

    public void UpdateAuthentication(AuthenticationData authenticationData)
    {
        AuthenticationData = authenticationData;
        SetClaimsToken(authenticationData.ClaimsToken);
    }

    public async Task UpdateEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        AuthorizationData = authorizationData;
        _entitlementTokensValidity = TokenValidity.Valid;
        _entitlementTokensReceived = DateTime.UtcNow;
        // Handlers are awaited one after another in subscription order; an exception stops the
        // remaining ones.
        foreach (var handler in OnEntitlementTokensUpdated?.GetInvocationList().Cast<Func<AuthorizationData, Task>>() ?? [])
        {
            await handler(authorizationData);
        }
    }

    public EntitlementToken? GetEntitlementToken(string siteName) =>
        AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);

    public void CleanUp()
    {
        // Setting null raises no OnClaimsTokenUpdated.
        SetClaimsToken(null);
        AuthenticationData = null;
        AuthorizationData = null;
        _entitlementTokensValidity = TokenValidity.Valid;
    }

    private void SetClaimsToken(ClaimsToken? claimsToken)
    {
        _claimsToken = claimsToken;
        _claimsTokenValidity = TokenValidity.Valid;
        _claimsTokenExpiredRaised = false;
        _claimsTokenReceived = DateTime.UtcNow;
        if (claimsToken != null)
        {
            OnClaimsTokenUpdated?.Invoke(claimsToken);
        }
    }

    private static TokenValidity ValidityAt(DateTime expires, DateTime received) =>
        DateTime.UtcNow >= expires ? TokenValidity.Expired
        : DateTime.UtcNow >= expires - ExpiringMargin && DateTime.UtcNow >= received + (expires - received) / 2 ? TokenValidity.Expiring
        : TokenValidity.Valid;

    private static TokenValidity Worst(TokenValidity a, TokenValidity b) => a > b ? a : b;
}
