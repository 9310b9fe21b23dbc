/*
 * No-op implementation that never raises its events and uses the interface's empty default
 * methods.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public void Dispose()
    {
    }
}
