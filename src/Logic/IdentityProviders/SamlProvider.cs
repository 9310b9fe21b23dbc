namespace Shared.Client.Logic.IdentityProviders;

/// <summary>Sign-in through an external (SAML) identity provider in the browser.</summary>
public abstract class SamlProvider(ProviderNameObject contract) : IdentityProvider(contract);
