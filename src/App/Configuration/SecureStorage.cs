using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Keeps each secret in its own file under secure/&lt;kind&gt;/ in the data folder, readable by the
/// owner only; file names are the hex of the key, so any key is a valid name and can be read back.
/// </summary>
public class SecureStorage : ISecureStorage
{
    private readonly string _root;
    private readonly object _lock = new();

    public SecureStorage(string dataFolder)
    {
        _root = Path.Combine(dataFolder, "secure");
    }

    public event Action? OnReload;

    public void StoreCredentials(Credentials credentials, string profileId) => Write("credentials", profileId, credentials.ToJson());
    public Credentials? FetchCredentials(string profileId) => Read("credentials", profileId)?.ToObject<Credentials>();
    public void RemoveCredentials(string profileId) => Delete("credentials", profileId);

    public string? FetchOidcRefreshToken(string id) => Read("oidc", id);
    public void StoreOidcRefreshToken(string id, string data) => Write("oidc", id, data);
    public void RemoveOidcRefreshToken(string id) => Delete("oidc", id);

    public void StoreOnBoardingCookie(string key, string value) => Write("onboarding", key, value);
    public string? FetchOnBoardingCookie(string key) => Read("onboarding", key);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Write("ca", hostname, base64EncodedCaCertificate);
    public string? FetchCaCertificate(string hostname, bool useSystemStore) => Read("ca", hostname);

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Write("nextca", hostname, base64EncodedCaCertificate);
    public string? FetchNextCaCertificate(string hostname) => Read("nextca", hostname);

    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        lock (_lock)
        {
            var certificate = Read("nextca", previousOnBoardingPrefix + hostname);
            if (certificate == null)
            {
                return;
            }

            Write("nextca", nextOnBoardingPrefix + hostname, certificate);
            Delete("nextca", previousOnBoardingPrefix + hostname);
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Write("client", distinguishedName, base64EncodedPkcs12);
    public string? FetchClientCertificate(string distinguishedName) => Read("client", distinguishedName);
    public void RemoveClientCertificate(string distinguishedName) => Delete("client", distinguishedName);

    public List<string> FetchProfileIds() => Keys("profile").ToList();
    public void StoreProfile(string id, string data) => Write("profile", id, data);
    public string? LoadProfile(string id) => Read("profile", id);
    public void RemoveProfile(string id) => Delete("profile", id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        Write("profileconfig", configuringCollectiveIdentifier, data);

    public IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        lock (_lock)
        {
            var configurations = Keys("profileconfig").Select(key => (key, Read("profileconfig", key)!)).ToList();
            configurations.ForEach(configuration => Delete("profileconfig", configuration.key));
            return configurations;
        }
    }

    public void Wipe()
    {
        lock (_lock)
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        OnReload?.Invoke();
    }

    private string FileOf(string kind, string key) => Path.Combine(_root, kind, Convert.ToHexString(Encoding.UTF8.GetBytes(key)));

    private void Write(string kind, string key, string value)
    {
        lock (_lock)
        {
            var file = FileOf(kind, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.WriteAllText(file, value);
        }
    }

    private string? Read(string kind, string key)
    {
        lock (_lock)
        {
            var file = FileOf(kind, key);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }

    private void Delete(string kind, string key)
    {
        lock (_lock)
        {
            var file = FileOf(kind, key);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    private IEnumerable<string> Keys(string kind)
    {
        var folder = Path.Combine(_root, kind);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(file => Encoding.UTF8.GetString(Convert.FromHexString(Path.GetFileName(file))))
            : [];
    }
}
