/*
 * Contract for per-profile storage of credentials, OIDC refresh tokens, onboarding cookies, CA and
 * client certificates, profiles and profile configurations, with a reload event and a full wipe.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    /// <summary>
    /// Fetches the stored credentials and returns true only if they exist and are not empty by
    /// their own IsNullOrEmpty check. Implementers can override this to avoid the fetch.
    /// </summary>
    public bool HasCredentials(string profileId)
    {
        var credentials = FetchCredentials(profileId);
        return credentials != null && !credentials.IsNullOrEmpty();
    }

    void StoreCredentials(Credentials credentials, string profileId);
    Credentials? FetchCredentials(string profileId);
    void RemoveCredentials(string profileId);

    string? FetchOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);

    void StoreOnBoardingCookie(string key, string value);
    string? FetchOnBoardingCookie(string key);

    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
    string? FetchCaCertificate(string hostname, bool useSystemStore);

    /// <summary>
    /// The next CA certificate is kept apart from the current one that FetchCaCertificate returns.
    /// </summary>
    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
    string? FetchNextCaCertificate(string hostname);
    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
    string? FetchClientCertificate(string distinguishedName);
    void RemoveClientCertificate(string distinguishedName);

    bool HasCertificatePinDialogue => false;

    List<string> FetchProfileIds();

    void StoreProfile(string id, string data);
    string? LoadProfile(string id);
    void RemoveProfile(string id);

    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    IEnumerable<(string, string)> GetAndDeleteProfileConfigurations();

    event Action? OnReload;
    void Wipe();
    /// <summary>
    /// Does nothing unless overridden.
    /// </summary>
    void SaveFromBlob(string blob) { }
}
