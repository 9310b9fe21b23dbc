using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a certificate of the user's certificate store: the controller checks data signed
/// with its key. A token's PIN stays cached after signing only while PIN caching is on; a token
/// whose cached PIN was cleared cannot sign, which the controller API reports as
/// CryptographicCachedPinException.
/// </summary>
public class CertificateProvider(ProviderNameObject contract) : IdentityProvider(contract)
{
    public SecureCertificate? SecureCertificate { get; private set; }

    public Func<bool> PinCaching { get; set; } = () => false;

    /// <summary>A token's file stands for the device that holds the key.</summary>
    public override string? PKCS11DevicePath => SecureCertificate is { RequiresPin: true } token ? token.Path : null;

    /// <summary>No certificate is chosen, or a token's PIN must be asked because it is not cached.</summary>
    public override bool RequireUiAction => SecureCertificate == null || SecureCertificate.RequiresPin && !PinCaching();

    public bool PinRequired => SecureCertificate is { RequiresPin: true, Password: null };

    public void Select(SecureCertificate? certificate)
    {
        SecureCertificate = certificate;
        UserName = certificate?.Subject ?? "";
    }

    /// <exception cref="System.Security.Cryptography.CryptographicException">The PIN is wrong; it is not kept.</exception>
    public void EnterPin(string pin)
    {
        var token = SecureCertificate ?? throw new InvalidOperationException("No certificate is chosen.");
        token.Password = pin;
        try
        {
            token.Load().Dispose();
        }
        catch
        {
            token.RemoveCertificatePin();
            throw;
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        new() { ProviderName = Name, Username = UserName, SignedData = Sign(null), Device = deviceInfo };

    /// <summary>The answer to a remedy's enter-password request, signed for its claim; a token's PIN comes with it unless cached.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The PIN is missing or wrong.</exception>
    public EnterPasswordInfo CreateEnterPasswordInfo(RemedyProperties remedyProperties, string? pin = null)
    {
        if (!string.IsNullOrEmpty(pin))
        {
            EnterPin(pin);
        }

        return new EnterPasswordInfo(remedyProperties, null, signedData: Sign(remedyProperties.ClaimSuffix));
    }

    public override void ForgetSecrets() => SecureCertificate?.RemoveCertificatePin();

    public override void DiscardToken(bool forgetSecrets)
    {
        if (forgetSecrets)
        {
            ForgetSecrets();
        }
    }

    /// <exception cref="System.Security.Cryptography.CryptographicException">No certificate is chosen, or the token's PIN is missing or wrong.</exception>
    private string Sign(string? claimSuffix)
    {
        var certificate = SecureCertificate ?? throw new System.Security.Cryptography.CryptographicException("No certificate is chosen.");
        try
        {
            return certificate.Sign(new { aud = Name, iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), acr = claimSuffix });
        }
        finally
        {
            if (!PinCaching())
            {
                certificate.RemoveCertificatePin();
            }
        }
    }
}
