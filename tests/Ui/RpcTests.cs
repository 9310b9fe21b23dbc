using System.Net.Sockets;
using System.Text.Json;
using Nerdbank.Streams;
using Peers;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Cryptography;
using Shared.Service;
using StreamJsonRpc;
using Xunit;

namespace Client.Tests.Ui;

public class RpcTests
{
    private sealed class FakeSession(Profile profile) : ISessionLogic, IUiSession
    {
        public List<(string Id, string? Answer)> Answers { get; } = new();
        public ConnectionStatus ConnectionStatus => ConnectionStatus.Connected;
        public bool IsSuspended => false;
        public Profile Profile { get; } = profile;
        public DateTimeOffset UnavailableAt { get; set; }
        public ControllerDefinedClientSettings? ClientSettings => null;
        public string? HelpUrl => null;
        public IActionCenter ActionCenter { get; } = new ActionCenter();
        public SessionDetailsHandler SessionDetailsHandler { get; } = new();
        public Shared.Client.Logic.Components.ClientApps.ClientAppLogic? ClientApps => null;
        public Task ProcessAsync(Time currentTime) => Task.CompletedTask;
        public Task SuspendAsync(bool byPolicy = false) => Task.CompletedTask;
        public void Resume() { }
        public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null) { }
        public void ClearLoginErrorMessage() { }
        public void PortalBannerShown() { }
        public Task HandleProfileConfigurationChangedAsync(Func<Task> apply) => Task.CompletedTask;
        public void LogExtraInfo(string systemTempDir) { }
        public void Dispose() { }

        public Task<bool> RespondToUserActionAsync(string id, string? answer)
        {
            Answers.Add((id, answer));
            return Task.FromResult(true);
        }
    }

    private static (StatusProvider, EmpowerIncomingContractLogic) NewApp(ClientType clientType = ClientType.Desktop)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsManager(folder);
        var storage = new SecureStorage(folder);
        var config = new AppConfiguration(settings, storage, new NullPlatformTools());
        var statusProvider = new StatusProvider(new AppSettings(new Setup(settings, storage)) { ClientType = clientType }, config);
        return (statusProvider, new EmpowerIncomingContractLogic(statusProvider, config));
    }

    private static async Task<JsonRpc> ConnectAsync(string folder, List<JsonElement> states)
    {
        var endpoint = (await File.ReadAllTextAsync(Path.Combine(folder, "endpoint"))).Split(':');
        var client = new TcpClient();
        await client.ConnectAsync(endpoint[0], int.Parse(endpoint[1]));
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(client.GetStream(), client.GetStream(), new SystemTextJsonFormatter()));
        rpc.AddLocalRpcMethod("state", (JsonElement state) => { lock (states) states.Add(state); });
        rpc.StartListening();
        return rpc;
    }

    private static async Task WaitForStateAsync(List<JsonElement> states, Func<JsonElement, bool> match)
    {
        for (var waited = 0; waited < 200; waited++)
        {
            lock (states)
            {
                if (states.Any(match))
                {
                    return;
                }
            }

            await Task.Delay(100);
        }

        Assert.Fail("No such state was pushed");
    }

    [Fact]
    public async Task SignsInFromTheUiUntilTheSitesAreConnected()
    {
        using var peers = PeerHost.Start(new PeersConfig
        {
            Users = { new() { Name = "alice", Password = "a-pw", Sites = { "Lab" } } },
            Sites = { new() { Name = "Lab", Routes = { "10.20.0.0/16" }, Gateways = { new() { Name = "gw" } } } }
        });
        var folder = Directory.CreateTempSubdirectory("ui").FullName;
        var (app, _) = Shared.Client.App.Program.CreateApp(folder, 0);
        using (app)
        {
            var run = Task.Run(app.RunUntilExit);
            for (var waited = 0; !File.Exists(Path.Combine(folder, "endpoint")) && waited < 100; waited++)
            {
                await Task.Delay(100);
            }

            var states = new List<JsonElement>();
            using var rpc = await ConnectAsync(folder, states);
            await rpc.InvokeAsync("ready", false);
            var link = $"{peers.Controller.Url}?idp=local&ca={peers.Ca.CaPem.GetSha256ThumbprintLower()}&name=Lab";
            Assert.True((await rpc.InvokeAsync<JsonElement>("setMimeUrl", link, false)).GetProperty("success").GetBoolean());
            await WaitForStateAsync(states, s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("kind").GetString() == "login"));

            Assert.True((await rpc.InvokeAsync<JsonElement>("loginCredentials", "alice", "a-pw")).GetProperty("success").GetBoolean());
            await WaitForStateAsync(states, s => s.GetProperty("sites").EnumerateArray().Any(site => site.GetProperty("status").GetString() == "connected"));

            await rpc.InvokeAsync("quit");
            await run.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task WebServiceRefusesWhatTheWebMayNotDo()
    {
        var (statusProvider, incoming) = NewApp();
        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        using var server = new EmpowerJsonRpc(new HeaderDelimitedMessageHandler(serverStream));
        server.AddLocalRpcTarget(new EmpowerRpcService(statusProvider, incoming, isWeb: true, Guid.NewGuid()));
        server.StartListening();
        using var client = JsonRpc.Attach(clientStream);
        statusProvider.SetupLogic.AddProfileFromLink($"https://127.0.0.1:1/?idp=local&ca={new string('c', 64)}&name=Office");

        foreach (var (method, args) in new[] { ("removeProfile", new object[] { "Office" }), ("setAutoStart", [true]), ("quit", []) })
        {
            var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => client.InvokeAsync(method, args));
            Assert.Equal(-10, refused.ErrorCode);
        }

        Assert.Single(statusProvider.AppSettings.Setup.Profiles);
        Assert.False(statusProvider.AppSettings.AutoStart);
        await client.InvokeAsync("setAutoSaml", true);
        Assert.True(statusProvider.AppSettings.AutoSaml);
    }

    [Fact]
    public async Task AnswersFindTheirActionByIdOverTheListener()
    {
        var (statusProvider, incoming) = NewApp();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var profile = statusProvider.SetupLogic.AddProfileFromLink($"https://127.0.0.1:1/?idp=local&ca={new string('c', 64)}&name=Office");
        var session = new FakeSession(profile);
        statusProvider.CurrentSession = session;
        var action = new ConsumerAction("enterPasswordCertificate");
        statusProvider.AddPendingConsumerAction(action);
        var states = new List<JsonElement>();
        var shutdowns = 0;
        using var listener = new ServiceListener(new TcpServerCommunicationFactory(0), new EmpowerConnectionFactory(statusProvider, incoming), folder);
        listener.OnShutdown += () => shutdowns++;
        listener.Start();
        using var rpc = await ConnectAsync(folder, states);

        var unknown = await rpc.InvokeAsync<JsonElement>("respondMessage", "no-such-id");
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.Contains("no-such-id", unknown.GetProperty("error").GetString());
        await rpc.InvokeAsync<JsonElement>("respondEnterPasswordCertificate", action.Id);
        await rpc.InvokeAsync<JsonElement>("respondEnterPasswordCertificate", action.Id, "1234");
        await rpc.InvokeAsync<JsonElement>("deactivateUserAction", action.Id);
        Assert.Equal([(action.Id, ""), (action.Id, "1234"), (action.Id, null)], session.Answers);

        Assert.True(await listener.PingAsync(1000));
        lock (states)
        {
            Assert.Equal(action.Id, states[0].GetProperty("pendingActions")[0].GetProperty("id").GetString());
        }

        await rpc.InvokeAsync("quit");
        Assert.Equal(1, shutdowns);
        listener.Dispose();
        Assert.False(await listener.PingAsync(1000));
        Assert.False(File.Exists(Path.Combine(folder, "endpoint")));
    }

    [Fact]
    public async Task ReadyOnAWebClientClearsTheLoginError()
    {
        foreach (var clientType in new[] { ClientType.Web, ClientType.Desktop })
        {
            var (statusProvider, incoming) = NewApp(clientType);
            var login = new LoginAction(IdentityProviderKind.Credentials, "local") { Consumable = new LoginRequest(), ErrorMessage = new ErrorMessage("wrong password", 401) };
            statusProvider.AddPendingConsumerAction(login);

            new EmpowerRpcService(statusProvider, incoming, isWeb: false, Guid.NewGuid()).ready(autoLogin: false);

            Assert.Equal(clientType == ClientType.Web, login.ErrorMessage == null);
            Assert.False(statusProvider.ShouldAutoLogin);
        }
    }
}
