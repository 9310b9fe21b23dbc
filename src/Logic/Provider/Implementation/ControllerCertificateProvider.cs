using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Provider.Implementation;

/// <summary>
/// Keeps the controller's CA and next CA in secure storage, keyed by the controller's authority,
/// and the VPN certificate with its key as PKCS#12.
/// </summary>
public class ControllerCertificateProvider(ISecureStorage secureStorage) : ICertificateProvider
{
    /// <summary>A VPN certificate this close to its end (in the controller's time) is renewed.</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromHours(1);

    private string? _controller;
    private string? _unconfirmedCa;
    private RSA? _vpnKey;
    private string? _vpnCertificate;
    private DateTime _vpnCertificateNotAfter;

    public string? CaCertificate { get; private set; }

    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public TimeSpan? TimeShift { get; set; }

    public string? VpnCertificate =>
        _vpnCertificate != null && DateTime.UtcNow + (TimeShift ?? TimeSpan.Zero) < _vpnCertificateNotAfter - RenewBefore ? _vpnCertificate : null;

    public string? RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage storage, bool requireCaInSystemStore)
    {
        // Host and port form the storage key. Every later store goes through Controller, which
        // throws until this ran.
        _controller = controllerUrl.Url.Authority;
        var stored = storage.FetchCaCertificate(_controller, requireCaInSystemStore);
        if (!string.IsNullOrEmpty(stored))
        {
            CaCertificate = stored;
            // Null means a stored CA was used, so there is no fetched CA for the caller to check.
            return null;
        }

        Log.Info($"No CA certificate stored for '{_controller}'; fetching it from the controller.");
        // Stored only once a sign-in got a VPN certificate, i.e. after the caller checked its fingerprint.
        CaCertificate = _unconfirmedCa = controllerApi.FetchCaCertificate(controllerUrl);
        return CaCertificate;
    }

    public string CreateVpnCertificateRequest(string userName)
    {
        // Each request gets a fresh key and the previous key is disposed. A certificate issued for
        // an earlier request then no longer matches, and CopyWithPrivateKey fails.
        _vpnKey?.Dispose();
        _vpnKey = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(userName);
        return new CertificateRequest(subject.Build(), _vpnKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }

    public void StoreVpnCertificate(string certificatePem)
    {
        using var certificate = X509Certificate2.CreateFromPem(certificatePem);
        using var withKey = certificate.CopyWithPrivateKey(_vpnKey ?? throw new InvalidOperationException("No VPN certificate was requested."));
        // Exported as PKCS#12 without a password.
        _vpnCertificate = Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
        // NotAfter is local time; it is kept as UTC to compare with DateTime.UtcNow.
        _vpnCertificateNotAfter = certificate.NotAfter.ToUniversalTime();
        secureStorage.StoreClientCertificate(Controller, _vpnCertificate);
        // The fetched CA is persisted only here, together with the first VPN certificate it
        // produced.
        if (_unconfirmedCa != null)
        {
            secureStorage.StoreCaCertificate(Controller, _unconfirmedCa);
            _unconfirmedCa = null;
        }

        Log.Info($"VPN certificate '{certificate.Subject}' valid until {_vpnCertificateNotAfter:u}.");
    }

    public void StoreNextCaCertificate(string caCertificate) => secureStorage.StoreNextCaCertificate(Controller, caCertificate);

    public string? MigrateNextCaCertificate()
    {
        var next = _controller == null ? null : secureStorage.FetchNextCaCertificate(_controller);
        // Nothing to switch to when no next CA is stored or it equals the current one.
        if (string.IsNullOrEmpty(next) || next == CaCertificate)
        {
            return null;
        }

        Log.Info($"Switching to the next CA certificate of '{_controller}'.");
        secureStorage.StoreCaCertificate(Controller, next);
        // A fetched CA still pending is dropped, so a later StoreVpnCertificate cannot overwrite
        // the migrated one.
        _unconfirmedCa = null;
        return CaCertificate = next;
    }

    public void CleanLoginTokens()
    {
        // Clears memory only; the certificate in secure storage stays until
        // RemoveClientCertificate.
        _vpnKey?.Dispose();
        _vpnKey = null;
        _vpnCertificate = null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        CleanLoginTokens();
        secureStorage.RemoveClientCertificate(controllerUrl.Url.Authority);
    }

    private string Controller => _controller ?? throw new InvalidOperationException("No controller CA was retrieved yet.");
}
