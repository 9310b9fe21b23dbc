using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

public static class SiteConfigToDeploy
{
    /// <summary>
    /// Only Up maps to "connected", the one value SitesLogic treats as up. Connected maps to
    /// "connecting".
    /// </summary>
    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string? gatewayId, string? host, string? ip, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        var siteStatus = new SiteStatus
        {
            GatewayId = gatewayId,
            Host = host,
            Ip = ip,
            Status = status switch
            {
                VpnSiteStatus.Up => "connected",
                VpnSiteStatus.Connected => "connecting",
                _ => "disconnected"
            },
            VpnErrorCode = vpnErrorCode
        };
        // A one-element sequence holding just this site's status.
        return new[] { KeyValuePair.Create(site, siteStatus) };
    }
}
