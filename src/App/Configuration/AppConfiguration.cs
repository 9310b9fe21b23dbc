using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App.Configuration;

public class AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools, CertificateStore? certificateStore = null)
{
    public ISettingsManager SettingsManager { get; } = settingsManager;
    public ISecureStorage SecureStorage { get; } = secureStorage;
    public IPlatformTools PlatformTools { get; } = platformTools;
    public CertificateStore? CertificateStore { get; } = certificateStore;
}
