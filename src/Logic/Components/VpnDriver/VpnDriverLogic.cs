using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Enums;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Deploys the site configuration to the VPN device with the VPN certificate as PKCS#12 and the
/// controller's CA, again whenever one of the three changes, and logs the device out when no site
/// is left. The device blocks while it deploys, so that runs in the background and
/// <see cref="Status"/> stays Working meanwhile. It also feeds what the device reports to the site
/// status provider and the control channels.
/// </summary>
public class VpnDriverLogic : IDisposable
{
    private readonly IVpnDevice _device;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly VpnControlChannelCommunicationFactory _controlChannels;
    private Task? _work;
    private (string Deployment, string P12, string Ca)? _deployed;

    public VpnDriverLogic(IVpnDevice device, SiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, VpnControlChannelCommunicationFactory controlChannels)
    {
        _device = device;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controlChannels = controlChannels;
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived += HandleControlChannelError;
    }

    /// <summary>Seconds the tunnels have been idle, as far as the device reports them.</summary>
    public event Action<uint>? OnNetworkIdleStatus;

    public LogicStatus Status => _work is { IsCompleted: false } ? LogicStatus.Working : LogicStatus.Online;

    /// <exception cref="VpnDriverMalfunctionException">The last deployment failed in the device.</exception>
    public void Process(Time currentTime)
    {
        if (_work is { IsCompleted: false })
        {
            return;
        }

        if (_work is { IsFaulted: true } failed)
        {
            _work = null;
            _deployed = null;
            var error = failed.Exception!.GetBaseException();
            throw new VpnDriverMalfunctionException($"The VPN device failed: {error.Message}", error);
        }

        var sites = _siteStatusProvider.SiteConfig;
        if (sites.Count == 0)
        {
            if (_deployed != null)
            {
                Log.Info("No site left to deploy, logging the VPN device out.");
                _deployed = null;
                _work = Task.Run(() => _device.Logout());
            }
            return;
        }

        var p12 = _certificateProvider.VpnCertificate;
        var ca = _certificateProvider.CaCertificate;
        if (p12 == null || ca == null)
        {
            return;
        }

        var next = (CreateDeployment(sites).ToJson(), p12, ca);
        if (_deployed == next)
        {
            return;
        }

        Log.Info($"Deploying {sites.Count} sites to the VPN device.");
        _deployed = next;
        _work = Task.Run(() => _device.Deploy(next.Item1, next.p12, next.ca));
    }

    private VpnDeployment CreateDeployment(IReadOnlyList<EntitlementToken> sites) => new()
    {
        Sites = sites.Select(t => new VpnSite
        {
            Name = t.SiteInfo.Name,
            Ip4 = t.SiteInfo.Ip4,
            Ip6 = t.SiteInfo.Ip6,
            Routes = t.SiteEntitlements.Entitlements.SelectMany(e => e.Hosts).Select(ToRoute).OfType<string>().Distinct().ToList(),
            EntitlementBasedRouting = true,
            Gateways = t.SiteInfo.Gateways.Select(g => new VpnGateway
            {
                Id = g.Name,
                Hostname = g.Host,
                Port = g.Port,
                Weight = g.Weight
            }).ToList()
        }).ToList(),
        DnsServers = _tokenProvider.AuthenticationData?.DnsServers,
        SearchDomains = _tokenProvider.AuthenticationData?.DnsSearchDomains
    };

    /// <summary>
    /// An entitled host that is an address or a network becomes a route; names are reached through
    /// the site's DNS and the routes its gateway sends.
    /// </summary>
    private static string? ToRoute(string host)
    {
        if (IPNetwork.TryParse(host, out var network))
        {
            return network.ToString();
        }
        return IPAddress.TryParse(host, out var address)
            ? $"{address}/{(address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}"
            : null;
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6) =>
        _siteStatusProvider.UpdateSiteStatuses(sites);

    private void HandleControlChannelMessage(string site, JsonNode message) => _controlChannels.Deliver(site, message);

    private void HandleControlChannelError(string siteId) => _controlChannels.DeliverError(siteId);

    public void LogExtraInfo()
    {
        Log.Info($"VPN driver: {Status}, deployed: {_deployed?.Deployment ?? "nothing"}");
        Log.Info($"Site statuses: {_siteStatusProvider.Sites.ToJson()}");
    }

    public void Dispose()
    {
        _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived -= HandleControlChannelError;
        if (_deployed != null)
        {
            _deployed = null;
            _device.Logout();
        }
    }
}
