namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>The device that signs in, as sent with every sign-in.</summary>
public class DeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Os { get; set; } = "";
}
