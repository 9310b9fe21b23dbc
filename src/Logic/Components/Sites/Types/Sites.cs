using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>The status of every deployed site, by site name.</summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; set; } = new();
}

public class SiteStatus
{
    public string? GatewayId { get; set; }
    public string? Host { get; set; }
    public string? Ip { get; set; }

    /// <summary>"disconnected", "connecting" (tunnel open) or "connected" (gateway ready).</summary>
    public string Status { get; set; } = "disconnected";

    public VpnErrorCode VpnErrorCode { get; set; }
}

public class Site
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int EntitlementCount { get; set; }
    public string Status { get; set; } = "disconnected";
}
