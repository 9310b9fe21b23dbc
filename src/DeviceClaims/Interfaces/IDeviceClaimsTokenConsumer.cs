namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Consumes the device's claims into the token that gateways are sent with each entitlement token.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    /// <summary>The untrusted device claims token, or null while there is none.</summary>
    string? DeviceClaimsToken { get; }
}
