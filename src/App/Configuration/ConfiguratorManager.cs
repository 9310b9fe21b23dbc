using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// What the headless service signs in with: the profile link, the authentication certificate's file
/// and the preferred certificate name in configurator.json under the data folder; the credentials
/// and the certificate's password through ISecureStorage. An authentication certificate is copied
/// into the certificate store, where a certificate sign-in finds it by its thumbprint.
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    private const string CredentialsKey = "configurator";
    private const string CertificateKey = "configurator-certificate";

    private readonly JsonFile<Values> _file;
    private readonly ISettingsManager _settings;
    private readonly ISecureStorage _storage;
    private readonly CertificateStore _certificateStore;

    public ConfiguratorManager(string dataFolder, AppConfiguration appConfig)
    {
        Directory.CreateDirectory(dataFolder);
        _file = new JsonFile<Values>(Path.Combine(dataFolder, "configurator.json"));
        _settings = appConfig.SettingsManager;
        _storage = appConfig.SecureStorage;
        _certificateStore = appConfig.CertificateStore ?? new CertificateStore(Path.Combine(dataFolder, "certificates"));
    }

    public Uri? ControllerUrl
    {
        get => _file.Value.ControllerUrl;
        set => _file.Update(v => v.ControllerUrl = value);
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _file.Value.PreferredAuthenticationCertificateName;
        set => _file.Update(v => v.PreferredAuthenticationCertificateName = value);
    }

    public void ReloadConfiguration() => _file.Reload();

    public void RemoveControllerUrl() => ControllerUrl = null;

    public void RemoveProfilesControlledByAdminCollectives() => _settings.ProfilesControlledByAdminCollectives = null;

    public void StoreCredentials(Credentials credentials) => _storage.StoreCredentials(credentials, CredentialsKey);

    public Credentials? GetCredentials() => _storage.FetchCredentials(CredentialsKey);

    public void RemoveCredentials() => _storage.RemoveCredentials(CredentialsKey);

    /// <summary>
    /// An empty value stands for none: the client fetches the controller's CA again at its next
    /// sign-in and checks it against the profile's fingerprint.
    /// </summary>
    public void RemoveCaCert(string hostname)
    {
        _storage.StoreCaCertificate(hostname, "");
        _storage.StoreNextCaCertificate(hostname, "");
    }

    public void RemoveAuthenticationCertificateName() => PreferredAuthenticationCertificateName = null;

    /// <summary>
    /// Returns the certificate's name; an empty path removes the stored certificate and returns null.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The file is no PKCS#12 or the password is wrong; nothing changed.</exception>
    public string? StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        if (string.IsNullOrEmpty(authenticationCertificatePath))
        {
            RemoveStoredCertificate();
            return null;
        }

        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath, authenticationCertificatePassword,
            X509KeyStorageFlags.EphemeralKeySet);
        RemoveStoredCertificate();
        var stored = Path.Combine(_certificateStore.Folder, certificate.Thumbprint + ".p12");
        Directory.CreateDirectory(_certificateStore.Folder);
        File.Copy(authenticationCertificatePath, stored, true);
        File.WriteAllText(Path.ChangeExtension(stored, ".pem"), certificate.ExportCertificatePem());
        _storage.StoreCredentials(new Credentials { UserName = certificate.Thumbprint, Password = authenticationCertificatePassword }, CertificateKey);
        _file.Update(v => v.AuthenticationCertificatePath = stored);
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }

    public SecureCertificate? GetAuthenticationCert()
    {
        var certificate = _file.Value.AuthenticationCertificatePath is { } path ? _certificateStore.List().Find(c => c.Path == path) : null;
        if (certificate != null)
        {
            certificate.Password = _storage.FetchCredentials(CertificateKey)?.Password;
        }

        return certificate;
    }

    public List<SecureCertificate> GetLocalComputerCertificates() => _certificateStore.List();

    private void RemoveStoredCertificate()
    {
        if (_file.Value.AuthenticationCertificatePath is not { } path)
        {
            return;
        }

        File.Delete(path);
        File.Delete(Path.ChangeExtension(path, ".pem"));
        _storage.RemoveCredentials(CertificateKey);
        _file.Update(v => v.AuthenticationCertificatePath = null);
    }

    private sealed class Values
    {
        public Uri? ControllerUrl { get; set; }
        public string? PreferredAuthenticationCertificateName { get; set; }
        public string? AuthenticationCertificatePath { get; set; }
    }
}
