using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Shared.Client.Tokens;

/// <summary>
/// The user's certificate store: the PKCS#12 files (*.p12) of one folder in the data folder. A file
/// that opens without a password holds a certificate with its key; one that does not stands in for
/// a token whose password is its PIN, and shows its certificate through the PEM file of the same
/// name beside it, as a token shows its certificate before the PIN is given.
/// </summary>
public class CertificateStore(string folder)
{
    public string Folder { get; } = folder;

    public List<SecureCertificate> List() =>
        Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.p12").Order().Select(Read).OfType<SecureCertificate>().ToList() : new();

    public SecureCertificate? Find(string thumbprint) =>
        List().Find(certificate => certificate.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));

    private static SecureCertificate? Read(string path)
    {
        try
        {
            var requiresPin = false;
            X509Certificate2 certificate;
            try
            {
                certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.EphemeralKeySet);
            }
            catch (CryptographicException)
            {
                requiresPin = true;
                certificate = X509CertificateLoader.LoadCertificateFromFile(Path.ChangeExtension(path, ".pem"));
            }

            using (certificate)
            {
                return new SecureCertificate(path, null)
                {
                    Thumbprint = certificate.Thumbprint, Subject = certificate.GetNameInfo(X509NameType.SimpleName, false), RequiresPin = requiresPin
                };
            }
        }
        catch (Exception e) when (e is CryptographicException or IOException)
        {
            Log.Warn($"'{path}' shows no certificate: {e.Message}");
            return null;
        }
    }
}
