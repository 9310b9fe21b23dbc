using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Peers;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Client.Tests.Proxy;

/// <summary>
/// The class fixture starts the peers once for all tests in this class.
/// </summary>
public class ProxyVpnDeviceTests(ProxyVpnDeviceTests.Gateways gateways) : IClassFixture<ProxyVpnDeviceTests.Gateways>
{
    /// <summary>The gateway stand-ins and a client certificate their CA issued.</summary>
    public sealed class Gateways : IDisposable
    {
        public Gateways()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Issued by the peers' CA and valid from a day back, so a small clock difference does
            // not make it not yet valid.
            using var issued = request.Create(Peers.Ca.Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(16));
            // Exported without a password. Ca holds the DER CA certificate in base64.
            P12 = Convert.ToBase64String(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12));
            Ca = Convert.ToBase64String(Peers.Ca.Certificate.RawData);
        }

        public PeerHost Peers { get; } = PeerHost.Start(new PeersConfig
        {
            Sites =
            {
                new PeerSite { Name = "Office", Routes = { "198.51.100.0/24" }, Gateways = { new PeerGateway { Name = "office-gw1" }, new PeerGateway { Name = "office-gw2" } } },
                new PeerSite { Name = "Lab", Routes = { "fd00:20::/48" }, Gateways = { new PeerGateway { Name = "lab-gw" } } }
            }
        });

        public string P12 { get; }
        public string Ca { get; }

        public void Dispose() => Peers.Dispose();
    }

    /// <summary>
    /// Holds the last status and gateway per site name. The status event writes it and WaitFor
    /// reads it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Status, string? Gateway)> _status = new();
    private readonly string _p12 = gateways.P12;
    private readonly string _ca = gateways.Ca;

    [Fact]
    public void DeployedSitesComeUpEchoALargeJsonRpcMessageAndGoDownOnLogout()
    {
        var device = Device();
        var replies = new ConcurrentQueue<(string Site, JsonNode Message)>();
        device.OnControlChannelMessageReceived += (site, message) => replies.Enqueue((site, message));

        device.Deploy(new VpnDeployment { Sites = { Site("Office", "office-gw1", "office-gw2"), Site("Lab", "lab-gw") } }.ToJson(), _p12, _ca);
        WaitFor(() => _status.Count == 2 && _status.Values.All(s => s.Status == "connected"));

        // Random base64 still packs to more than 64 KiB, so both directions go in fragments.
        var blob = Convert.ToBase64String(RandomNumberGenerator.GetBytes(120_000));
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "Lab", Message = new { jsonrpc = "2.0", id = 7, method = "echo", @params = new { blob } } });
        WaitFor(() => !replies.IsEmpty);
        var (replySite, reply) = replies.Single();
        Assert.Equal("Lab", replySite);
        Assert.Equal(7, (int)reply["id"]!);
        Assert.Equal(blob, (string)reply["result"]!["params"]!["blob"]!);

        device.Logout();
        // Logout has reported every site disconnected by the time it returns, so no wait is
        // needed.
        Assert.Equal(new[] { "disconnected", "disconnected" }, _status.Values.Select(s => s.Status));

        var errors = new List<string>();
        device.OnControlChannelErrorReceived += errors.Add;
        // After logout, a message to a site is reported through the error event with the site
        // name.
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "Lab", Message = new { id = 8 } });
        Assert.Equal(["Lab"], errors);
    }

    [Fact]
    public void ADeploymentWhoseSitesAllFailReturnsAndARenewedCaIsUsed()
    {
        var device = Device();
        var deployment = new VpnDeployment { Sites = { Site("Lab", "lab-gw") } }.ToJson();
        // With an invalid CA every site fails, but Deploy must still return, here within 20
        // seconds. The same device then accepts a good CA.
        Assert.True(Task.Run(() => device.Deploy(deployment, _p12, "not a CA")).Wait(TimeSpan.FromSeconds(20)));

        device.Deploy(deployment, _p12, _ca);
        WaitFor(() => _status["Lab"].Status == "connected");
        device.Logout();
    }

    [Fact]
    public void RoutesAreParsedAndReplacedAndFragmentsAreReassembledOnlyInOrder()
    {
        var device = new ProxyVpnDevice();
        var messages = new List<string>();
        device.OnControlChannelMessageReceived += (_, message) => messages.Add((string)message["result"]!);
        var site = new VpnProxySite(new VpnSite { Name = "S", Ip4 = "198.51.100.7", Ip6 = "fd00::7", EntitlementBasedRouting = true }, device);

        Feed(site, RoutesPacket(5, "203.0.113.0/24", "203.0.113.0/24", "127.0.0.0/8", "169.254.0.0/16", "224.0.0.0/4",
                                "203.0.114.0/0", "fd00:1::/64", "fe80::/64", "::1/128"));
        Assert.Equal(new[] { "203.0.113.0/24", "fd00:1::/64" }, site.DynamicRoutes);
        // A new subtype 5 packet replaces the earlier routes instead of adding to them.
        Feed(site, RoutesPacket(5, "fd00:1::/64"));
        Assert.Equal(new[] { "fd00:1::/64" }, site.DynamicRoutes);
        // Subtype 10 fills the excluded routes.
        Feed(site, RoutesPacket(10, "203.0.113.128/25"));
        Assert.Equal(new[] { "203.0.113.128/25" }, site.DynamicExcludedRoutes);

        var first = Fragments("first");
        var second = Fragments("second");
        first.ForEach(f => Feed(site, f));
        // Skipping the middle fragment must not complete a message. Feeding all three again from
        // the first one completes it.
        Feed(site, second[0]);
        Feed(site, second[2]);
        Assert.Equal(new[] { "first" }, messages);
        second.ForEach(f => Feed(site, f));
        Assert.Equal(new[] { "first", "second" }, messages);
    }

    [Fact]
    public void ConnectPicksALiveHealthyGatewayAndWorseAppHealthMovesTheSite()
    {
        var device = Device();
        device.Deploy(new VpnDeployment { Sites = { Site("Lab", "lab-gw") } }.ToJson(), _p12, _ca);
        // A gateway with DeadAt set and no listener on its port must not be picked, despite having
        // the highest weight.
        var dead = new VpnGateway { Id = "dead", Hostname = "127.0.0.1", Port = FreePort(), Weight = 1000, DeadAt = DateTime.Now };
        var busy = Gateway("office-gw1");
        busy.Weight = 1000;
        busy.AppsUnhealthy = 2;
        var idle = Gateway("office-gw2");
        var site = new VpnProxySite(new VpnSite { Name = "Spare", Gateways = { dead, busy, idle } }, device);

        // busy has the same weight but two unhealthy apps, so the idle office-gw2 is chosen.
        // Connect leaves busy's count as it was.
        Assert.Equal(VpnErrorCode.None, site.Connect(_p12, _ca));
        Assert.Equal(("connecting", "office-gw2"), _status["Spare"]);
        Assert.Equal(2u, busy.AppsUnhealthy);

        // office-gw2 now reports 3 of 5 apps unhealthy, more than office-gw1's 2.
        Feed(site, Packet(9, [0, 0, 0, 0, 5, 0, 0, 0, 3]));
        WaitFor(() => _status["Spare"] == ("connected", "office-gw1"));
        device.Logout();
    }

    private ProxyVpnDevice Device()
    {
        var device = new ProxyVpnDevice();
        device.OnSiteStatusChanged += (sites, _, _) =>
        {
            foreach (var (name, status) in sites.Statuses)
            {
                _status[name] = (status.Status, status.GatewayId);
            }
        };
        return device;
    }

    /// <summary>
    /// Ports come from the fixture's gateway peers, looked up by name.
    /// </summary>
    private VpnGateway Gateway(string name) => new() { Id = name, Hostname = "127.0.0.1", Port = gateways.Peers.Gateways.Ports[name] };

    private VpnSite Site(string name, params string[] gateways) =>
        new() { Name = name, Ip4 = "198.51.100.7", Ip6 = "fd00::7", EntitlementBasedRouting = true, Gateways = gateways.Select(Gateway).ToList() };

    /// <summary>
    /// Polls every 50 ms and fails with "timed out" after 20 seconds.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Asks the OS for a free loopback port and releases it, which leaves a port with no listener.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Feed(VpnProxySite site, byte[] packet) => site.HandleControlPacket(packet, packet.Length, checkHeader: true);

    /// <summary>
    /// The header is 0xfa, then the subtype, then the payload length as two big-endian bytes.
    /// </summary>
    private static byte[] Packet(byte subtype, byte[] payload) => [0xfa, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, ..payload];

    /// <summary>
    /// After a leading 0 byte, each route is its family (4 or 6), its prefix length and its address
    /// bytes. For example, "fd00:1::/64" takes 2 + 16 bytes.
    /// </summary>
    private static byte[] RoutesPacket(byte subtype, params string[] routes) => Packet(subtype, [0, ..routes.SelectMany(route =>
    {
        var address = IPAddress.Parse(route.Split('/')[0]);
        return new[] { (byte)(address.AddressFamily == AddressFamily.InterNetwork ? 4 : 6), byte.Parse(route.Split('/')[1]) }.Concat(address.GetAddressBytes());
    })]);

    /// <summary>A JSON-RPC result in three uncompressed fragments.</summary>
    private static List<byte[]> Fragments(string result)
    {
        var data = Encoding.UTF8.GetBytes($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":\"{result}\"}}");
        // Rounds up so three parts cover the data. For "first", the 41-byte message splits into
        // 14, 14 and 13 bytes.
        var size = (data.Length + 2) / 3;
        return Enumerable.Range(0, 3).Select(i =>
        {
            var part = data[(i * size)..Math.Min((i + 1) * size, data.Length)];
            // The bytes left after this fragment, as four big-endian bytes. For "first" these are
            // 27, 13 and 0, so the last fragment carries 0.
            var remaining = data.Length - i * size - part.Length;
            return Packet(8, [7, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining, ..part]);
        }).ToList();
    }
}
