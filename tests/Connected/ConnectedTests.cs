using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json.Nodes;
using Peers;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Implementation;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Enums;
using Shared.Proxy;
using Shared.Vpn;
using Xunit;

namespace Client.Tests.Connected;

public class ConnectedTests
{
    private static readonly ControllerUrl Url = new(new Uri("https://127.0.0.1/"));

    [Fact]
    public async Task SignedInSessionBringsEverySiteUpWithItsGatewayAcceptingTheEntitlementToken()
    {
        var data = Directory.CreateTempSubdirectory("connected").FullName;
        using var host = PeerHost.Start(new PeersConfig
        {
            Users = { new() { Name = "alice", Password = "a-pw", Sites = { "Office", "Lab" } } },
            Sites =
            {
                new() { Name = "Office", Routes = { "10.10.0.0/16" }, ClientNetworks = { "100.64.0.0/24" }, Gateways = { new() { Name = "gw1" }, new() { Name = "gw2" } } },
                new() { Name = "Lab", Gateways = { new() { Name = "gw3" } } }
            }
        });
        var storage = new SecureStorage(data);
        var tokens = new TokenProvider();
        var certificates = new ControllerCertificateProvider(storage);
        var deviceClaims = new DeviceClaimsHandler(null, true);
        var api = new ControllerApi(tokens, certificates, deviceClaims, storage);
        using var loginApi = new ControllerLoginApi(api, certificates, storage, tokens, false);
        var url = new ControllerUrl(host.Controller.Url);
        loginApi.InitializeController(url, host.Ca.CaPem.GetSha256ThumbprintLower(), "local", null, out var provider, out _, out _);
        provider.UserName = "alice";
        ((CredentialsProvider)provider).Password = "a-pw";
        var loginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
        await loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());

        var factory = new ConnectedLogicFactory(tokens, certificates, api, deviceClaims, new ActionCenter(), null);
        using var siteStatus = factory.CreateSiteStatusProvider(loginData);
        using var network = factory.CreateDeviceNetworkLogic(siteStatus);
        network.Initialize();
        using var driver = factory.CreateVpnDriverLogic(siteStatus);
        using var userActions = factory.CreateUserActionLifeCycleLogic(loginData);
        using var sites = factory.CreateSitesLogic(tokens, userActions, siteStatus);
        using var apps = factory.CreateClientAppLogic(tokens, sites, userActions);
        apps.ParseEntitlementToken(tokens.AuthorizationData!.SiteEntitlements);
        var controller = factory.CreateControllerLogic(loginData, userActions, siteStatus);
        siteStatus.UpdateSiteConfig();

        for (var pass = 0; pass < 300 && sites.Status != LogicStatus.Online; pass++)
        {
            var now = Time.GetTimeInSecondsSinceStart();
            network.Process(now);
            await controller.ProcessAsync(now);
            driver.Process(now);
            var changed = siteStatus.GetSitesOnChange(out var reported);
            sites.SynchronizeSites(reported, changed, now);
            await apps.ProcessAsync();
            await Task.Delay(100);
        }

        Assert.Equal(LogicStatus.Online, sites.Status);
        foreach (var (site, status) in siteStatus.Sites.Statuses)
        {
            Assert.Equal("connected", status.Status);
            Assert.Equal(GatewayStatus.Accepted, Assert.Single(sites.GatewayLogics[site], g => g.GatewayName == status.GatewayId).Status);
        }
        Assert.Equal(2, siteStatus.Sites.Statuses.Count);
        var device = (ProxyVpnDevice)typeof(ConnectedLogicFactory).GetField("_vpnDevice", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(factory)!;
        Assert.Equal("100.64.0.1", device.Ip4);
        Assert.Equal(["10.10.0.0/16"], Enumerable.Range(1, 9).Select(id => device.GetProxySiteByVpnId(id)).OfType<VpnProxySite>().Single(s => s.Name == "Office").DynamicRoutes);
        controller.Dispose();
        Directory.Delete(data, true);
    }

    [Fact]
    public void DeviceNetworkReportsUsableAddressChangesAndSuspendsOnceOnTrustedSuffix()
    {
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" } };
        var system = new FakeSystem { Addresses = { "10.0.0.5", "127.0.0.1", "fe80::1" } };
        using var network = new DeviceNetworkLogic(tokens, new SiteStatusProvider(tokens, Url), system);
        var events = new List<string>();
        network.OnIpAddressChange += () => events.Add("change");
        network.OnSuspend += () => events.Add("suspend");
        network.OnResume += () => events.Add("resume");
        network.Initialize();

        void Poll(double at, params string[] addresses)
        {
            system.Addresses = addresses.ToList();
            network.Process(new Time(at));
        }

        Poll(0, "10.0.0.5", "169.254.1.1", "224.0.0.1");
        Poll(40);
        Poll(80, "10.0.0.5");
        Assert.Empty(events);
        Poll(120, "10.0.0.6", "::1");
        Assert.Equal(new[] { "change" }, events);

        system.Suffixes.Add("Corp.Example.");
        Poll(160, "10.0.0.6");
        Poll(200, "10.0.0.6");
        system.Suffixes.Clear();
        Poll(240, "10.0.0.6");
        Assert.Equal(new[] { "change", "suspend", "resume" }, events);
    }

    [Fact]
    public void AllSitesUnavailableOnlyOnceEverySiteHasBeenDownAWhile()
    {
        using var sites = new SitesLogic(new GatewayLogicFactory(null!, new TokenProvider(), null!, null!, null!, null!), new TokenProvider());
        var raised = 0;
        sites.OnAllSitesUnavailable += () => raised++;

        void Sync(double at, string office, string lab) => sites.SynchronizeSites(
            new Sites { Statuses = { ["Office"] = new() { Status = office }, ["Lab"] = new() { Status = lab } } }, true, new Time(at));

        Sync(0, "connected", "disconnected");
        Sync(100, "connected", "disconnected");
        Assert.Equal(0, raised);
        Sync(100, "disconnected", "connecting");
        Sync(100 + SitesLogic.AllSitesDownSeconds - 1, "disconnected", "connecting");
        Assert.Equal(0, raised);
        Sync(100 + SitesLogic.AllSitesDownSeconds, "disconnected", "connecting");
        Sync(300, "disconnected", "connecting");
        Assert.Equal(1, raised);
    }

    [Fact]
    public void VpnDriverDeploysAgainOnANewCertificateButNotOnAnUnchangedConfig()
    {
        var tokens = new TokenProvider { AuthorizationData = Authorization() };
        using var siteStatus = new SiteStatusProvider(tokens, Url);
        var device = new FakeDevice();
        var certificates = new FakeCertificates { VpnCertificate = "p12-a" };
        using var driver = new VpnDriverLogic(device, siteStatus, tokens, certificates, new VpnControlChannelCommunicationFactory(device));

        void Process()
        {
            driver.Process(new Time(0));
            SpinWait.SpinUntil(() => driver.Status == LogicStatus.Online, 5000);
        }

        siteStatus.UpdateSiteConfig();
        Process();
        Process();
        Assert.Equal(new[] { "deploy Office p12-a" }, device.Calls);

        certificates.VpnCertificate = "p12-b";
        Process();
        siteStatus.Suspended = true;
        Process();
        Assert.Equal(new[] { "deploy Office p12-a", "deploy Office p12-b", "logout" }, device.Calls);

        device.Fail = true;
        siteStatus.Suspended = false;
        Process();
        Assert.Throws<VpnDriverMalfunctionException>(Process);
    }

    [Fact]
    public void GatewayLogicFactoryGivesNothingForAnUnknownSiteOrGateway()
    {
        var tokens = new TokenProvider { AuthorizationData = Authorization() };
        var factory = new GatewayLogicFactory(new VpnControlChannelCommunicationFactory(new FakeDevice()), tokens, null!, null!, null!, null!);

        Assert.Null(factory.CreateGatewayLogic("Lab", "gw1", "test", new()));
        Assert.Null(factory.CreateGatewayLogic("Office", "gw9", "test", new()));
        using var gateway = factory.CreateGatewayLogic("Office", "gw1", "test", new());
        Assert.Equal("gw1", gateway?.GatewayName);
    }

    private static AuthorizationData Authorization() => new()
    {
        Tokens = { new EntitlementToken { Token = "jwt", SiteInfo = new SiteInfo { Name = "Office", Gateways = { new GatewayInfo { Name = "gw1", Host = "127.0.0.1", Port = 1 } } } } }
    };

    private class FakeDevice : IVpnDevice
    {
        public List<string> Calls { get; } = new();
        public bool Fail { get; set; }
        public string? Ip4 => null;
        public string? Ip6 => null;
        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (Fail)
            {
                throw new IOException("device gone");
            }
            Calls.Add($"deploy {string.Join(",", JsonNode.Parse(deploymentJson)!["sites"]!.AsArray().Select(s => (string?)s!["name"]))} {p12}");
        }

        public void Logout(bool undeploy = true) => Calls.Add("logout");
        public void Connect() { }
        public bool WritePacket(byte[] pkt, int len) => false;
        public void SendToServer(VpnDriverControlChannelMessageContract contract) { }
        public void Restart() { }
        public void SetSiteStatus(string site, string id, string host, string ip, VpnSiteStatus status, VpnErrorCode error) { }
    }

    private class FakeCertificates : ICertificateProvider
    {
        public string? CaCertificate => "ca";
        public string? VpnCertificate { get; set; }
        public CertificationForceUpdate CertificationForceUpdate { get; set; }
        public TimeSpan? TimeShift { get; set; }
        public string? RetrieveCaCertificate(ControllerUrl url, IControllerApi api, Shared.Client.App.Interfaces.ISecureStorage storage, bool system) => null;
        public string CreateVpnCertificateRequest(string userName) => "";
        public void StoreVpnCertificate(string certificatePem) { }
        public void StoreNextCaCertificate(string caCertificate) { }
        public string? MigrateNextCaCertificate() => null;
        public void CleanLoginTokens() { }
        public void RemoveClientCertificate(ControllerUrl controllerUrl) { }
    }

    private class FakeSystem : ISystemInformationProvider
    {
        public List<string> Addresses { get; set; } = new();
        public List<string> Suffixes { get; } = new();
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => new[] { new Adapter(Addresses.Select(IPAddress.Parse)) };
        public IEnumerable<string> GetFilteredDnsSuffixes() => Suffixes;
    }

    private class Adapter(IEnumerable<IPAddress> addresses) : NetworkInterface
    {
        public override string Name => "eth0";
        public override string Description => "Test adapter";
        public override OperationalStatus OperationalStatus => OperationalStatus.Up;
        public override IPInterfaceProperties GetIPProperties() => new Properties(new Unicast(addresses.Select(a => new UnicastAddress(a))));
    }

    private class Unicast(IEnumerable<UnicastIPAddressInformation> addresses) : UnicastIPAddressInformationCollection
    {
        public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() => addresses.GetEnumerator();
    }

    private class UnicastAddress(IPAddress address) : UnicastIPAddressInformation
    {
        public override IPAddress Address => address;
        public override bool IsDnsEligible => false;
        public override bool IsTransient => false;
        public override long AddressPreferredLifetime => 0;
        public override long AddressValidLifetime => 0;
        public override long DhcpLeaseLifetime => 0;
        public override DuplicateAddressDetectionState DuplicateAddressDetectionState => default;
        public override IPAddress IPv4Mask => null!;
        public override PrefixOrigin PrefixOrigin => default;
        public override SuffixOrigin SuffixOrigin => default;
    }

    private class Properties(UnicastIPAddressInformationCollection unicast) : IPInterfaceProperties
    {
        public override UnicastIPAddressInformationCollection UnicastAddresses => unicast;
        public override IPAddressInformationCollection AnycastAddresses => null!;
        public override IPAddressCollection DhcpServerAddresses => null!;
        public override IPAddressCollection DnsAddresses => null!;
        public override string DnsSuffix => "";
        public override GatewayIPAddressInformationCollection GatewayAddresses => null!;
        public override bool IsDnsEnabled => true;
        public override bool IsDynamicDnsEnabled => false;
        public override MulticastIPAddressInformationCollection MulticastAddresses => null!;
        public override IPAddressCollection WinsServersAddresses => null!;
        public override IPv4InterfaceProperties GetIPv4Properties() => null!;
        public override IPv6InterfaceProperties GetIPv6Properties() => null!;
    }
}
