using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// What the headless service signs in with: the profile link, the authentication certificate's file
/// and the preferred certificate name in configurator.json under the data folder; the credentials
/// and the certificate's password through ISecureStorage.
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    private const string CredentialsKey = "configurator";
    private const string CertificateKey = "configurator-certificate";

    private readonly string _path;
    private readonly ISettingsManager _settings;
    private readonly ISecureStorage _storage;
    private readonly object _lock = new();
    private Values _values;

    public ConfiguratorManager(string dataFolder, ISettingsManager settings, ISecureStorage storage)
    {
        Directory.CreateDirectory(dataFolder);
        _path = Path.Combine(dataFolder, "configurator.json");
        _settings = settings;
        _storage = storage;
        _values = Load();
    }

    public Uri? ControllerUrl
    {
        get => _values.ControllerUrl;
        set => Update(v => v.ControllerUrl = value);
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _values.PreferredAuthenticationCertificateName;
        set => Update(v => v.PreferredAuthenticationCertificateName = value);
    }

    public void ReloadConfiguration()
    {
        lock (_lock)
        {
            _values = Load();
        }
    }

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
    /// <exception cref="System.Security.Cryptography.CryptographicException">The file is no PKCS#12 or the password is wrong.</exception>
    public string? StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        if (string.IsNullOrEmpty(authenticationCertificatePath))
        {
            _storage.RemoveCredentials(CertificateKey);
            Update(v => v.AuthenticationCertificatePath = null);
            return null;
        }

        var path = Path.GetFullPath(authenticationCertificatePath);
        var name = new SecureCertificate(path, authenticationCertificatePassword).Name;
        _storage.StoreCredentials(new Credentials { UserName = name, Password = authenticationCertificatePassword }, CertificateKey);
        Update(v => v.AuthenticationCertificatePath = path);
        return name;
    }

    public SecureCertificate? GetAuthenticationCert() =>
        _values.AuthenticationCertificatePath is { } path ? new SecureCertificate(path, _storage.FetchCredentials(CertificateKey)?.Password) : null;

    private Values Load()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path).ToObject<Values>() : new Values();
        }
        catch (FormatException e)
        {
            Log.Error($"Configuration file '{_path}' is unreadable, starting empty: {e.Message}");
            return new Values();
        }
    }

    private void Update(Action<Values> change)
    {
        lock (_lock)
        {
            change(_values);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, _values.ToJson(Serializer.IndentedJson));
            File.Move(temporary, _path, true);
        }
    }

    private sealed class Values
    {
        public Uri? ControllerUrl { get; set; }
        public string? PreferredAuthenticationCertificateName { get; set; }
        public string? AuthenticationCertificatePath { get; set; }
    }
}
