/*
 * Defines device-network events and lifecycle calls; the default empty bodies let an
 * implementation omit Initialize, Process and ResetTimeout.
 */
using Shared.Base.Types;
using System;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable
{
    event Suspend OnSuspend;
    event Resume OnResume;
    event IpAddressChange OnIpAddressChange;
    void Initialize()
    {
    }

    void Process(Time currentTime)
    {
    }

    void ResetTimeout(int? addSeconds = null)
    {
    }
}
