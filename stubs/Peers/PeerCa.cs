using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peers;

/// <summary>
/// The stand-in's own certificate authority: it issues the peers' server certificates and the
/// users' certificate tokens.
/// </summary>
public class PeerCa
{
    /// <summary>The CA kept in the file (PKCS#12 with its key), or a new one, then kept there when a file is given.</summary>
    public PeerCa(string? file = null)
    {
        if (File.Exists(file))
        {
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(file, null);
            return;
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Peers CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        if (file != null)
        {
            File.WriteAllBytes(file, Certificate.Export(X509ContentType.Pkcs12));
        }
    }

    public X509Certificate2 Certificate { get; }

    public string CaPem => Certificate.ExportCertificatePem();

    /// <summary>
    /// Stands in for a user's certificate token: a client certificate naming the user, with its key,
    /// as a PKCS#12 file whose password is the PIN; with a PIN the certificate is also written
    /// beside it as PEM, as a token shows its certificate without the PIN.
    /// </summary>
    public void WriteUserToken(string user, string? pin, string path)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={user}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var issued = request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
        using var withKey = issued.CopyWithPrivateKey(key);
        File.WriteAllBytes(path, withKey.Export(X509ContentType.Pkcs12, pin));
        if (pin != null)
        {
            File.WriteAllText(Path.ChangeExtension(path, ".pem"), issued.ExportCertificatePem());
        }
    }

    /// <summary>A certificate for 127.0.0.1 and localhost, with its private key.</summary>
    public X509Certificate2 IssueServerCertificate(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(name);
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var issued = request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
        // SslStream on Linux needs the key in an exportable, reloaded form.
        return X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }
}
