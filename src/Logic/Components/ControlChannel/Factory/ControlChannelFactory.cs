using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Opens control channels for one gateway of one site.
/// </summary>
public class ControlChannelFactory(
    string apiVersion,
    string siteId,
    string gatewayName,
    string debugName,
    ITextMessageCommunicationFactory communicationFactory,
    IRemedyConsumer? remedyConsumer,
    ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider,
    ClientAppSource clientAppSource,
    LogPackageHandler logPackageHandler)
{
    /// <summary>
    /// Every call opens a new communication for the site, so no two channels share one.
    /// GatewayLogic disposes each channel it gets.
    /// </summary>
    public GatewayControlChannel CreateControlChannel() =>
        new(apiVersion, siteId, gatewayName, debugName, communicationFactory.Open(siteId), remedyConsumer,
            siteStatusProvider, tokenProvider, clientAppSource, logPackageHandler);
}
