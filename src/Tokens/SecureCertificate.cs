using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate kept as a PKCS#12 file with its password (the certificate's pin).
/// </summary>
public class SecureCertificate(string path, string? password)
{
    public string Path { get; } = path;
    public string? Password { get; private set; } = password;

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

    /// <summary>
    /// Forgets the password, so that the certificate cannot be used until it is given again.
    /// </summary>
    public void RemoveCertificatePin() => Password = null;
}
