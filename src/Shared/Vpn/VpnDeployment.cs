using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites handed to the VPN device. Equal when their JSON is equal, so a redelivered deployment
/// is recognised; the gateways' runtime health fields take no part in that.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object? obj) => obj is VpnDeployment other && other.ToJson() == this.ToJson();

    public override int GetHashCode() => this.ToJson().GetHashCode();
}

public class VpnSite
{
    public string Name { get; set; } = "";
    public string? Ip4 { get; set; }
    public string? Ip6 { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<VpnGateway> Gateways { get; set; } = new();
    public List<string>? ExcludedRoutes { get; set; } = new();
    public SpaConfigWithMode? SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }
}

public class VpnGateway
{
    public string Id { get; set; } = "";
    public string Hostname { get; set; } = "";
    public int Port { get; set; }

    /// <summary>"dtls", "quic" or anything else for TLS.</summary>
    public string Protocol { get; set; } = "tls";

    public int Weight { get; set; } = 1;

    [JsonIgnore] public uint AppsTotal { get; set; }
    [JsonIgnore] public uint AppsUnhealthy { get; set; }
    [JsonIgnore] public DateTime AppsHealthTime { get; set; }
    [JsonIgnore] public DateTime DeadAt { get; set; }
}
