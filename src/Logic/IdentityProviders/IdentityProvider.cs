using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>An identity provider as the controller names it.</summary>
public class ProviderNameObject
{
    public const string CredentialsType = "Credentials";
    public const string RadiusType = "Radius";
    public const string SamlType = "Saml";
    public const string OidcType = "Oidc";
    public const string CertificateType = "Certificate";

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>An external provider's sign-in page.</summary>
    public string? AuthenticationUrl { get; set; }
}

/// <summary>Where a user signs in, and what that sign-in sends to the controller.</summary>
public abstract class IdentityProvider(ProviderNameObject contract)
{
    public Guid Id { get; } = contract.Id;
    public string Name { get; } = contract.Name;
    public string Type { get; } = contract.Type;
    public string UserName { get; set; } = "";
    public virtual string? PKCS11DevicePath => null;

    /// <summary>A new claims token needs the user, e.g. because no secret is kept.</summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>The controller's version, from its discovery.</summary>
    public string? EvsatixVersion { get; set; }

    public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

    public abstract void ForgetSecrets();

    /// <summary>Drops what a refused sign-in sent, so that it is not sent again; the secrets too if asked.</summary>
    public abstract void DiscardToken(bool forgetSecrets);

    /// <exception cref="ArgumentException">The type is not one this client signs in with.</exception>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract) =>
        contract.Type switch
        {
            ProviderNameObject.CredentialsType or ProviderNameObject.RadiusType => new CredentialsProvider(contract),
            ProviderNameObject.SamlType or ProviderNameObject.OidcType => new SamlProvider(contract),
            ProviderNameObject.CertificateType => new CertificateProvider(contract),
            _ => throw new ArgumentException($"Identity provider '{contract.Name}' has the unsupported type '{contract.Type}'.")
        };

    public override string ToString() => $"{Type} provider '{Name}', user '{UserName}'";
}
