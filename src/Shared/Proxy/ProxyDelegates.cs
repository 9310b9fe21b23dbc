using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, JsonNode message);

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
