using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

public class AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools)
{
    public ISettingsManager SettingsManager { get; } = settingsManager;
    public ISecureStorage SecureStorage { get; } = secureStorage;
    public IPlatformTools PlatformTools { get; } = platformTools;
}
