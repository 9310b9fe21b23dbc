using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Implementation;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// The composition root. The process keeps one controller connection with its tokens and
/// certificates, one VPN device (in the connected-logic factory), one action center and one update
/// download; each session of a selected profile gets its own sign-in and session details.
/// </summary>
public class LogicFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly AppConfiguration _appConfig;
    private readonly int _processLoopWait;
    private readonly TokenProvider _tokenProvider = new();
    private readonly ControllerCertificateProvider _certificateProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly ControllerApi _controllerApi;
    private readonly VersionUpdateLogic _versionUpdateLogic;
    private readonly Lazy<ConnectedLogicFactory> _connectedLogicFactory;

    /// <summary>
    /// The data folder holds the downloaded client updates; processLoopWait is the pause between
    /// the business logic's passes, in milliseconds.
    /// </summary>
    public LogicFactory(StatusProvider statusProvider, AppConfiguration appConfig, string dataFolder, int processLoopWait = 500)
    {
        _statusProvider = statusProvider;
        _appConfig = appConfig;
        _processLoopWait = processLoopWait;
        var settings = appConfig.SettingsManager;
        _certificateProvider = new ControllerCertificateProvider(appConfig.SecureStorage);
        _deviceClaimsHandler = new DeviceClaimsHandler(settings.ScriptsPath, settings.AreScriptsDisabled);
        _controllerApi = new ControllerApi(_tokenProvider, _certificateProvider, _deviceClaimsHandler, appConfig.SecureStorage);
        _versionUpdateLogic = new VersionUpdateLogic(Path.Combine(dataFolder, "updates"));
        _connectedLogicFactory = new(() => new ConnectedLogicFactory(_tokenProvider, _certificateProvider, _controllerApi,
            _deviceClaimsHandler, ActionCenter, statusProvider, new RemedyConsumer(statusProvider, _controllerApi)));
    }

    public Os OsInformation { get; } = Os.Current();

    public ActionCenter ActionCenter { get; } = new();

    public BusinessLogic CreateBusinessLogic(bool waitForReady) =>
        BusinessLogic.Create(_statusProvider.SetupLogic, _statusProvider, new SessionCollectionLogic(_statusProvider, CreateSessionAsync),
            _processLoopWait, waitForReady);

    private async Task<ISessionLogic> CreateSessionAsync(Profile profile)
    {
        _deviceClaimsHandler.UpdateManagedClaims(_appConfig.SettingsManager.ManagedAppConfigDeviceClaims());
        var controllerLoginApi = new ControllerLoginApi(_controllerApi, _certificateProvider, _appConfig.SecureStorage, _tokenProvider, false);
        return await SessionLogic.CreateAsync(ActionCenter, profile, _tokenProvider, _deviceClaimsHandler,
            new LoginLogicFactory(profile, _statusProvider, _appConfig, controllerLoginApi), _connectedLogicFactory.Value, _appConfig,
            _versionUpdateLogic, _statusProvider, new SessionDetailsHandler(), _certificateProvider, _statusProvider.AppSettings.ClientType,
            _controllerApi, controllerLoginApi);
    }
}
