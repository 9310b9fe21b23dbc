using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Proxy;
using Shared.Utility;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds what a session runs once signed in. It holds the process's one VPN device, a proxy
/// device that leaves the system's proxy settings alone, and the control channels over it.
/// </summary>
public class ConnectedLogicFactory
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly ActionCenter _actionCenter;
    private readonly IRemedyConsumer? _remedyConsumer;
    private readonly IDeviceClaimsTokenConsumer _deviceClaims;
    private readonly StatusProvider? _statusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly int _updateDeviceClaimsFrequencySeconds;
    private readonly IVpnDevice _vpnDevice;
    private readonly VpnControlChannelCommunicationFactory _controlChannels;

    /// <param name="statusProvider">Shows the user actions of the session; none in a session without a UI.</param>
    /// <param name="remedyConsumer">Asks the user for what a gateway wants; without one such a request is only logged.</param>
    public ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        ControllerApi controllerApi, DeviceClaimsHandler deviceClaimsHandler, ActionCenter actionCenter,
        StatusProvider? statusProvider, IRemedyConsumer? remedyConsumer = null, int updateDeviceClaimsFrequencySeconds = 900)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _actionCenter = actionCenter;
        _remedyConsumer = remedyConsumer;
        // Wrapped once and shared by every gateway logic factory this factory creates.
        _deviceClaims = new GatewayDeviceClaims(deviceClaimsHandler);
        _statusProvider = statusProvider;
        _systemInformationProvider = new SystemInformationProvider();
        _updateDeviceClaimsFrequencySeconds = updateDeviceClaimsFrequencySeconds;
        // One device for the factory's lifetime. Every VpnDriverLogic created here drives this
        // same instance.
        _vpnDevice = new ProxyVpnDevice(new NullProxyAutoConfig());
        // The same instance goes to CreateVpnDriverLogic, which routes the device's messages into
        // it, and to each GatewayLogicFactory, which opens channels on it. With separate
        // instances, gateways would not see what the driver delivers.
        _controlChannels = new VpnControlChannelCommunicationFactory(_vpnDevice);
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new(_tokenProvider, loginData.ControllerUrl);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);

    /// <summary>
    /// Each call creates a new driver logic, but all of them share the one device and its control
    /// channels.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) =>
        new(_vpnDevice, siteStatusProvider, _tokenProvider, _certificateProvider, _controlChannels);

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(loginData, _controllerApi, _statusProvider);

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // Uses the tokenProvider passed in, not the factory's own, both for log uploads and for
        // the gateway logic.
        var logPackageHandler = new LogPackageHandler(siteStatusProvider.ControllerUrl, _certificateProvider, tokenProvider);
        var gatewayLogicFactory = new GatewayLogicFactory(_controlChannels, tokenProvider, _deviceClaims,
            siteStatusProvider, _remedyConsumer, logPackageHandler);
        return new SitesLogic(gatewayLogicFactory, tokenProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) => new(_actionCenter, sitesLogic);

    /// <summary>
    /// The claims update frequency defaults to 900 seconds, i.e. every 15 minutes.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic, _tokenProvider,
            _certificateProvider, siteStatusProvider, _updateDeviceClaimsFrequencySeconds);
}
