using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session's tokens from the controller. A validity is never better than the token's expiry
/// allows: Expiring shortly before it, Expired after it or without a token.
/// </summary>
public interface ITokenProvider
{
    event Action<ClaimsToken>? OnClaimsTokenUpdated;
    event Action? OnClaimsTokenExpired;
    event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>The claims token as the controller issued it (a JWT); null when signed out.</summary>
    string? ClaimsToken { get; set; }

    AuthenticationData? AuthenticationData { get; }
    AuthorizationData? AuthorizationData { get; set; }

    void UpdateAuthentication(AuthenticationData authenticationData);

    /// <summary>Keeps new entitlement tokens and returns once everyone told about them is done.</summary>
    Task UpdateEntitlementTokensAsync(AuthorizationData authorizationData);

    EntitlementToken? GetEntitlementToken(string siteName);

    void CleanUp();
}
