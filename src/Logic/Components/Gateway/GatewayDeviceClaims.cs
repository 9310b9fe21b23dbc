using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// The device claims the gateways are sent: this device's facts and managed claims as the device
/// claims handler builds them at that moment; on-demand claims stay between device and controller.
/// </summary>
public class GatewayDeviceClaims(DeviceClaimsHandler deviceClaimsHandler) : IDeviceClaimsTokenConsumer
{
    public string? DeviceClaimsToken =>
        TokenParser.CreateDeviceClaimsToken(deviceClaimsHandler.CreateDeviceClaimsToken(null, _ => new()));
}
