using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn;

public interface IVpnDevice
{
    string? Ip4 { get; }
    string? Ip6 { get; }

    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void Connect();
    bool WritePacket(byte[] pkt, int len);
    void Deploy(string deploymentJson, string p12, string ca);
    void SendToServer(VpnDriverControlChannelMessageContract contract);
    void Restart();
    void Logout(bool undeploy = true);
    void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
}
