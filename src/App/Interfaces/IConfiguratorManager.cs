/*
 * Contract for reading and changing the stored controller address, credentials, CA certificates
 * and authentication certificate.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    /// <summary>
    /// By default the assigned value is discarded.
    /// </summary>
    public bool UseLocalComputerCertificateStore
    {
        set {}
    }

    /// <summary>
    /// By default a new empty list is returned on each call, so implementers that support the local
    /// computer store must override it.
    /// </summary>
    public List<SecureCertificate> GetLocalComputerCertificates() => new();

    void ReloadConfiguration();
    Uri? ControllerUrl { get; set; }

    void RemoveControllerUrl();
    void RemoveProfilesControlledByAdminCollectives();

    void RemoveCredentials();
    void RemoveCaCert(string hostname);

    string? PreferredAuthenticationCertificateName { get; set; }

    void RemoveAuthenticationCertificateName();

    void StoreCredentials(Credentials credentials);
    string? StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

    Credentials? GetCredentials();
    SecureCertificate? GetAuthenticationCert();
}
