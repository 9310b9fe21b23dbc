using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text.</summary>
    public static string ComputeSha256Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Lowercase hex SHA-256 of a certificate's DER, given as PEM or as base64 DER.</summary>
    public static string GetSha256ThumbprintLower(this string base64Cert)
    {
        using var certificate = base64Cert.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(base64Cert)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Cert));
        return Convert.ToHexStringLower(certificate.GetCertHash(HashAlgorithmName.SHA256));
    }
}
