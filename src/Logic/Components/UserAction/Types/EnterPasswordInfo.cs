namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>What a remedy asks for: the claim to add, at which identity provider (Guid.Empty: the sign-in one).</summary>
public record RemedyProperties(string ClaimSuffix, Guid ProviderId);

/// <summary>A re-entered password, or a provider's answer instead (SAML response, ID token, signed data).</summary>
public class EnterPasswordInfo(RemedyProperties remedyProperties, string? password, string? samlToken = null, string? idToken = null, string? signedData = null)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string? Password { get; } = password;
    public string? SamlToken { get; } = samlToken;
    public string? IdToken { get; } = idToken;
    public string? SignedData { get; } = signedData;

    public override string ToString() => $"EnterPassword for claim '{RemedyProperties.ClaimSuffix}' at {RemedyProperties.ProviderId}";
}
