using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Text channels over the VPN device's per-site control channel: a message sent goes out with
/// SendToServer, and what VpnDriverLogic routes in from the device reaches every channel open for
/// that site.
/// </summary>
public class VpnControlChannelCommunicationFactory(IVpnDevice device) : ITextMessageCommunicationFactory
{
    /// <summary>
    /// The same device is given to every channel; Send on any channel goes out through it.
    /// </summary>
    private readonly IVpnDevice _device = device;
    private readonly List<Channel> _channels = new();

    public ITextMessageCommunication Open(string peerId)
    {
        // Every Open adds a new channel, even for a site that already has one. All channels of a
        // site receive each delivered message.
        var channel = new Channel(this, peerId);
        lock (_channels)
        {
            _channels.Add(channel);
        }
        return channel;
    }

    public void Deliver(string siteId, JsonNode message)
    {
        var text = message.ToJsonString();
        foreach (var channel in ChannelsOf(siteId))
        {
            channel.Receive(text);
        }
    }

    public void DeliverError(string siteId)
    {
        foreach (var channel in ChannelsOf(siteId))
        {
            channel.Fail();
        }
    }

    private List<Channel> ChannelsOf(string siteId)
    {
        lock (_channels)
        {
            // A copy is taken under the lock, so handlers run without it. A handler that disposes
            // its channel removes it from the list, which would break an enumeration of the list
            // itself.
            return _channels.Where(c => c.SiteId == siteId).ToList();
        }
    }

    private sealed class Channel(VpnControlChannelCommunicationFactory owner, string siteId) : ITextMessageCommunication
    {
        public string SiteId => siteId;

        public event Action<string>? OnMessageReceived;
        public event Action? OnError;

        public void Send(string message) =>
            owner._device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = siteId, Message = JsonNode.Parse(message)! });

        public void Receive(string text) => OnMessageReceived?.Invoke(text);

        public void Fail() => OnError?.Invoke();

        public void Dispose()
        {
            lock (owner._channels)
            {
                // Once removed, the channel gets no more messages or errors. A second Dispose
                // finds nothing to remove.
                owner._channels.Remove(this);
            }
        }
    }
}
