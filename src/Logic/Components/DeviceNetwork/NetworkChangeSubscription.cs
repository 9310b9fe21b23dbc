/*
 * Wraps a subscription to OS network address-change notifications. The handler is kept in a field
 * so Dispose can unsubscribe that same delegate. Dispose does nothing if subscribing failed, and a
 * failure in either step is logged as a warning.
 */
using System;
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed = false;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        // The event's sender and arguments are discarded, and a null callback is tolerated.
        _handler = (_, _) => { onChangeReset?.Invoke(); };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to add network address change listener: {ex.GetMessage()}");
        }
    }

    public void Dispose()
    {
        if (!_subscribed) return;

        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to remove network address change listener: {ex.GetMessage()}");
        }
    }
}
