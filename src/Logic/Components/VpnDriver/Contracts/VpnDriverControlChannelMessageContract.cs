namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>A JSON-RPC message for the control channel of one deployed site.</summary>
public class VpnDriverControlChannelMessageContract
{
    public string SiteId { get; set; } = "";
    public object Message { get; set; } = new();
}
