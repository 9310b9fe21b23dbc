using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate kept as a PKCS#12 file with its password (the certificate's pin).
/// </summary>
public class SecureCertificate(string path, string? password)
{
    public string Path { get; } = path;
    public string? Password { get; set; } = password;

    /// <summary>SHA-1, as certificate stores name certificates.</summary>
    public string Thumbprint { get; init; } = "";
    public string Subject { get; init; } = "";
    /// <summary>A token: its key is used only with the PIN (the password).</summary>
    public bool RequiresPin { get; init; }

    /// <exception cref="System.Security.Cryptography.CryptographicException">The file is no PKCS#12 or the password is wrong.</exception>
    public X509Certificate2 Load() =>
        X509CertificateLoader.LoadPkcs12FromFile(Path, Password, X509KeyStorageFlags.EphemeralKeySet);

    public string Name
    {
        get
        {
            using var certificate = Load();
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
    }

    /// <summary>Signs the payload with the certificate's key as a JWS that carries the certificate.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The PIN is missing or wrong, or the key is no RSA key.</exception>
    public string Sign(object payload)
    {
        using var certificate = Load();
        using var key = certificate.GetRSAPrivateKey() ?? throw new System.Security.Cryptography.CryptographicException($"'{Subject}' has no RSA key.");
        return TokenParser.CreateSignedJwt(payload, certificate, key);
    }

    /// <summary>
    /// Forgets the password, so that the certificate cannot be used until it is given again.
    /// </summary>
    public void RemoveCertificatePin() => Password = null;
}
