using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>The controller's CA certificates (PEM) and this device's VPN certificate.</summary>
public interface ICertificateProvider
{
    string? CaCertificate { get; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>The controller's clock minus this device's, once known.</summary>
    TimeSpan? TimeShift { get; set; }

    /// <summary>The VPN certificate with its key as base64 PKCS#12; null when there is none or it is about to run out.</summary>
    string? VpnCertificate { get; }

    /// <summary>
    /// The controller's CA: a stored one is taken and null returned; otherwise it is fetched and
    /// returned, for the caller to check its fingerprint.
    /// </summary>
    string? RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage secureStorage, bool requireCaInSystemStore);

    /// <summary>A new key pair for the VPN certificate; returns the PEM of its signing request.</summary>
    string CreateVpnCertificateRequest(string userName);

    /// <summary>Keeps the certificate the controller issued for the last request's key.</summary>
    void StoreVpnCertificate(string certificatePem);

    void StoreNextCaCertificate(string caCertificate);

    /// <summary>Makes the stored next CA the CA; returns it, or null when there is no other.</summary>
    string? MigrateNextCaCertificate();

    void CleanLoginTokens();

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
