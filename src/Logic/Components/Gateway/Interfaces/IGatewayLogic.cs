using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public enum GatewayStatus
{
    Idle,
    Authorizing,
    Accepted,
    Rejected,
    RemedyPending
}

public interface IGatewayLogic : IDisposable
{
    string SiteId { get; }
    string GatewayName { get; }
    GatewayStatus Status { get; }

    /// <summary>
    /// Authorizes with the gateway while <paramref name="connected"/> says the site's tunnel runs
    /// to it; otherwise closes the control channel.
    /// </summary>
    void Process(Time currentTime, bool connected);
}

public interface IGatewayLogicFactory
{
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
