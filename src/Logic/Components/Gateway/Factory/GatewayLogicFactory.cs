/*
 * Builds gateway logic objects from the authorization data held by the token provider. A site's
 * entitlement is the first token whose SiteInfo.Name equals the given site id, and the gateway is
 * the first entry in that site's list with the given name. When either is missing, or there is no
 * authorization data, CreateGatewayLogic returns null. Otherwise it builds a control channel
 * factory using the site's API version, together with two inactive increasing timers, and passes
 * them to a new GatewayLogic.
 */
using Shared.Base.Types;
using Shared.Base.Stream.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private ITokenProvider _tokenProvider;
    private IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private ISiteStatusProvider _siteStatusProvider;
    private IRemedyConsumer _remedyConsumer;
    private LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory
    (
        ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer,
        ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer,
        LogPackageHandler logPackageHandler
    )
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        var siteEntitlement = _tokenProvider.AuthorizationData?
                                 .Tokens.Find(token => token.SiteInfo.Name == siteId);
        var gatewayData = siteEntitlement?
                             .SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

        // Null when there is no authorization data, no matching site, or no gateway of that name
        // in the site.
        if (gatewayData == null)
        {
            return null;
        }

        // The null-forgiving operator holds because a non-null gatewayData implies siteEntitlement
        // was found.
        var controlChannelFactory = new ControlChannelFactory(
            siteEntitlement!.SiteInfo.ApiVersion, siteId, gatewayName, debugName,
            _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider,
            _tokenProvider, clientAppSource, _logPackageHandler
        );

        // Both timers start inactive; the constructor pairs are 1.0 and 30.0 for retries, and 3.0
        // and 10.0 for error reports.
        RetryTimerIncreasing retryTimer = new RetryTimerIncreasing(1.0, 30.0, RetryTimer.Behavior.Inactive);
        RetryTimerIncreasing errorReportTimer = new RetryTimerIncreasing(3.0, 10.0, RetryTimer.Behavior.Inactive);

        // Logged before the GatewayLogic object is constructed.
        Log.Info(debugName.CreateCallerLog("Connected to '" + gatewayName + "'"));

        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory,
                                _tokenProvider, _deviceTokenConsumer,
                                retryTimer, errorReportTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        var siteEntitlement = _tokenProvider.AuthorizationData?
                                  .Tokens.Find(token => token.SiteInfo.Name == siteId);
        // Returns 0 when there is no authorization data or no matching site.
        return siteEntitlement?.SiteInfo.Gateways.Count ?? 0;
    }
}
