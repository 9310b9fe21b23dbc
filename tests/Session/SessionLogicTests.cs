using System.Reflection;
using Peers;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider.Implementation;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Enums;
using Xunit;

namespace Client.Tests.Session;

/// <summary>
/// The business logic and its sessions as LogicFactory joins them, against the stand-ins; passes
/// run on a clock of the test's own.
/// </summary>
public sealed class SessionLogicTests : IDisposable
{
    /// <summary>
    /// ProcessAsync is non-public, so it is reached by reflection. This lets each test run passes
    /// itself and hand in its own Time instead of waiting for a real scheduler.
    /// </summary>
    private static readonly MethodInfo Pass = typeof(BusinessLogic).GetMethod("ProcessAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder for settings
    /// and secure storage. Dispose deletes the folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("session-logic").FullName;
    private readonly List<PeerHost> _hosts = new();
    private readonly ISecureStorage _storage;
    private readonly SettingsManager _settings;
    private readonly Tools _tools = new();
    private readonly StatusProvider _statusProvider;
    private readonly BusinessLogic _logic;
    private readonly EmpowerIncomingContractLogic _ui;
    /// <summary>
    /// Advanced by exactly 1 before each pass in RunUntilAsync. Time-driven logic therefore sees
    /// one unit per pass.
    /// </summary>
    private double _clock;

    public SessionLogicTests()
    {
        _settings = new SettingsManager(_folder);
        _storage = new SecureStorage(_folder);
        var config = new AppConfiguration(_settings, _storage, _tools);
        _statusProvider = new StatusProvider(new AppSettings(new Setup(_settings, _storage)), config);
        _logic = new LogicFactory(_statusProvider, config, _folder).CreateBusinessLogic(false);
        // Built on the same status provider and configuration as the business logic, so UI
        // contracts act on the session under test.
        _ui = new EmpowerIncomingContractLogic(_statusProvider, config);
    }

    public void Dispose()
    {
        // The folder is deleted last, after the logic built on it and the hosts have been
        // disposed.
        _logic.Dispose();
        _hosts.ForEach(host => host.Dispose());
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Re-listing IPlatformTools lets the explicit member below replace the interface mapping of
    /// NullPlatformTools. A test can then set the idle seconds directly.
    /// </summary>
    private sealed class Tools : NullPlatformTools, IPlatformTools
    {
        public int Idle;
        int IPlatformTools.UserSecondsIdle => Idle;
    }

    /// <summary>
    /// The cast throws while there is no current session, so this is only used after StartAsync.
    /// </summary>
    private SessionLogic Session => (SessionLogic)_statusProvider.CurrentSession!;

    private bool Ui(IncomingContractLogic logic) => ((ResponseContract)_ui.ContractResponse(logic)).Success;

    private LoginAction? Login => _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

    /// <summary>
    /// Every site up, its gateway taking the entitlement token, and the VPN device done deploying.
    /// </summary>
    private bool Connected => _statusProvider.CurrentSession is SessionLogic { ConnectionStatus: ConnectionStatus.Connected } session &&
                              session.Status == LogicStatus.Online && session.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All;

    /// <summary>
    /// A controller with alice and two sites; downGateways plays gateways that are switched off.
    /// </summary>
    private string Link(string name, string? group = null, bool downGateways = false, int inactivityTimeoutMinutes = 0)
    {
        // alice may use both sites, but only Office has an entitlement with an app shortcut. The
        // app tests rely on Lab having none.
        var host = PeerHost.Start(new PeersConfig
        {
            Controller = { InactivityTimeoutMinutes = inactivityTimeoutMinutes },
            Users = { new() { Name = "alice", Password = "a-pw", Sites = { "Office", "Lab" } } },
            Sites = { new() { Name = "Office", Gateways = { new() { Name = "gw1" } }, Entitlements = { new() { Name = "Web", AppShortcuts = { "https://web.example/" } } } }, new() { Name = "Lab", Gateways = { new() { Name = "gw2" } } } }
        });
        _hosts.Add(host);
        if (downGateways)
        {
            // The controller keeps running while its gateways are gone, so sign-in succeeds but no
            // site can come up.
            host.Gateways.Dispose();
        }

        // The CA thumbprint goes in as lowercase SHA-256 hex. The group parameter is added only
        // when a group is given.
        return $"{host.Controller.Url}?idp=local&ca={host.Ca.CaPem.GetSha256ThumbprintLower()}&name={name}" + (group == null ? "" : $"&group={group}");
    }

    private async Task StartAsync(params string[] links)
    {
        foreach (var link in links)
        {
            // Only the first link is selected. The rest are added without changing the selection.
            _statusProvider.SetupLogic.AddProfileFromLink(link, select: link == links[0]);
        }

        await _logic.WaitForReady();
        // A test always starts from a pending login action.
        await RunUntilAsync(() => Login != null);
    }

    private async Task RunUntilAsync(Func<bool> done)
    {
        // The loop is capped at 400 passes with a 25 ms pause each, so a condition that never
        // holds fails after roughly ten seconds.
        for (var pass = 0; pass < 400 && !done(); pass++)
        {
            _clock += 1;
            await (Task)Pass.Invoke(_logic, [new Time(_clock)])!;
            // The pause gives the peer hosts' asynchronous work wall time between passes.
            await Task.Delay(25);
        }

        Assert.True(done());
    }

    private async Task SignInAsync(LoginAnswer answer)
    {
        ((LoginRequest)Login!.Consumable!).Answer(answer);
        // The loop stops on either outcome: the login action is gone, or it carries an error.
        await RunUntilAsync(() => Login == null || Login.ErrorMessage != null);
    }

    private static LoginAnswer Alice(string password = "a-pw", bool rememberMe = false) => new() { UserName = "alice", Password = password, RememberMe = rememberMe };

    [Fact]
    public async Task AWrongPasswordShowsItsErrorAndTheRightOneBringsTheSitesUp()
    {
        await StartAsync(Link("Office"));

        await SignInAsync(Alice("wrong"));
        // A failed sign-in keeps the login action pending, with the failure as its message.
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, Login!.ErrorMessage!.Message);
        Assert.Equal(ConnectionStatus.Disconnected, Session.ConnectionStatus);

        await SignInAsync(Alice());
        await RunUntilAsync(() => Connected);
        Assert.Null(Login);
        // Sorted, so the order in which the controller lists sites does not matter.
        Assert.Equal(["Lab", "Office"], Session.SessionDetailsHandler.Sites.Select(site => site.Name).Order());
        Assert.Equal(ConnectionStatus.Connected, _statusProvider.GetCurrentState().ConnectionStatus);
    }

    [Fact]
    public async Task LogoutGoesBackToTheLoginActionAndForgetsTheCredentialsOnlyWhenAsked()
    {
        await StartAsync(Link("Office"));
        // Set before sign-in, so the message is served with this sign-in.
        _hosts[0].Config.Controller.MessageOfTheDay = "Welcome";
        await SignInAsync(Alice(rememberMe: true));
        await RunUntilAsync(() => Connected);
        var motd = (MotdConsumable)_statusProvider.GetPendingConsumerActions().Single(action => action.Kind == "motd").Consumable!;
        ((ActionCenter)Session.ActionCenter).ConfirmMessageOfTheDay(motd.Host, motd.Message);

        // The credentials were saved with rememberMe, and false keeps them.
        Session.Logout(false);
        await RunUntilAsync(() => Login != null);
        Assert.True(Login!.HasStoredCredentials);
        Assert.Equal(ConnectionStatus.Disconnected, Session.ConnectionStatus);

        await SignInAsync(new LoginAnswer { UseStoredCredentials = true });
        await RunUntilAsync(() => Connected);
        // A message already confirmed is not offered again after the next sign-in.
        Assert.DoesNotContain(_statusProvider.GetPendingConsumerActions(), action => action.Kind == "motd");

        // True removes the stored credentials as well as signing out.
        Session.Logout(true);
        await RunUntilAsync(() => Login != null);
        Assert.False(Login!.HasStoredCredentials);
        Assert.False(_storage.HasCredentials("Office"));
    }

    [Fact]
    public async Task SuspendDropsTheSitesAndResumeBringsThemBack()
    {
        await StartAsync(Link("Office"));
        await SignInAsync(Alice());
        await RunUntilAsync(() => Connected);

        await Session.SuspendAsync();
        await RunUntilAsync(() => Session.ConnectionStatus == ConnectionStatus.Disconnected);
        Assert.Equal(SessionLogic.ConnectedSitesStatus.None, Session.GetConnectedSites());
        Assert.Empty(Session.SessionDetailsHandler.Sites);
        Assert.True(Session.IsSuspended);
        Assert.True(Session.SessionDetailsHandler.Suspended);

        Session.Resume();
        // Resume sets Connecting synchronously, before any pass runs.
        Assert.Equal(ConnectionStatus.Connecting, Session.ConnectionStatus);
        await RunUntilAsync(() => Connected);
        Assert.False(Session.SessionDetailsHandler.Suspended);

        await Session.SuspendAsync();
        await RunUntilAsync(() => Session.ConnectionStatus == ConnectionStatus.Disconnected);
        // A pass that falls between Resume's Connecting and its clearing of the suspension.
        _statusProvider.OnStateChanged += state =>
        {
            // This handler runs a pass inline, blocking until it finishes, and stays subscribed
            // for the rest of the test.
            if (state is { ConnectionStatus: ConnectionStatus.Connecting, Suspended: true })
            {
                ((Task)Pass.Invoke(_logic, [new Time(_clock)])!).GetAwaiter().GetResult();
            }
        };
        // Even with a pass run while the suspended flag is still set, the session must still reach
        // Connected.
        Session.Resume();
        await RunUntilAsync(() => Connected);
    }

    [Fact]
    public async Task TheIdleTimeoutSignsOutWithItsMessage()
    {
        await StartAsync(Link("Office", inactivityTimeoutMinutes: 1));
        await SignInAsync(Alice());
        await RunUntilAsync(() => Connected);

        // An evaluation while the tools report zero idle seconds must leave the session connected.
        await Session.EvaluateIdleTimeoutAsync(60, new Time(_clock));
        await RunUntilAsync(() => Connected);
        // 61 idle seconds is past the one-minute inactivity timeout of 60 seconds.
        _tools.Idle = 61;
        await RunUntilAsync(() => Login != null);
        Assert.Equal(I18NHelper.Localize("Warning.SignOutAfterIdle"), Login!.ErrorMessage!.Message);
    }

    [Fact]
    public async Task WhenEverySiteOfAGroupMemberIsDownTheNextMemberIsTried()
    {
        // East is first and so selected. Its gateways are down, so none of its sites can come up.
        await StartAsync(Link("East", "HQ", downGateways: true), Link("West", "HQ"));
        Assert.Equal("East", Session.Profile.Name);
        // Only this one login is answered, so the switch to West must connect without another
        // prompt.
        await SignInAsync(Alice(rememberMe: true));

        await RunUntilAsync(() => Session.Profile.Name == "West" && Connected);
        // The member that failed is marked with the time it became unavailable.
        Assert.NotEqual(DateTimeOffset.MinValue, _statusProvider.SetupLogic.Setup.Members("HQ")[0].UnavailableAt);
        Assert.True(_statusProvider.IsSessionFallback());
        var fallback = Assert.Single(_statusProvider.GetPendingConsumerActions(), a => a.Kind == "reconnectFallbackProfile");
        Assert.Equal("East", fallback.Message);
        // Cancelling the offer to go back keeps West and clears the pending action.
        Assert.True(Ui(new RespondCancelReconnectFallbackProfile(new() { Id = fallback.Id })));
        await RunUntilAsync(() => _statusProvider.GetPendingConsumerActions().Count == 0);
        Assert.Equal("West", Session.Profile.Name);
    }

    [Fact]
    public async Task TheControllersPolicyTogglesApplyAndNotSetLeavesTheLocalChoice()
    {
        await StartAsync(Link("Office"));
        await SignInAsync(Alice(rememberMe: true));
        await RunUntilAsync(() => Connected);
        // The token provider is private. It is fetched so the test can push authorization data as
        // the controller would.
        var tokens = (TokenProvider)typeof(SessionLogic).GetField("_tokenProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Session)!;
        // This local choice must survive the first update, which leaves AutoStart not set.
        _statusProvider.SetAutoStart(true);

        await tokens.UpdateEntitlementTokensAsync(new AuthorizationData
        {
            Tokens = tokens.AuthorizationData!.Tokens,
            HelpUrl = "https://help.office.example/",
            ClientSettings = new ControllerDefinedClientSettings { KeepMeSignedIn = Toggle.Disabled, SamlAutoSignIn = Toggle.Enabled }
        });
        // KeepMeSignedIn disabled drops the credentials saved by rememberMe.
        Assert.False(_storage.HasCredentials("Office"));
        Assert.True(_statusProvider.AppSettings.AutoSaml);
        Assert.True(_statusProvider.AppSettings.AutoStart);
        Assert.Equal("https://help.office.example/", Session.HelpUrl);

        await tokens.UpdateEntitlementTokensAsync(new AuthorizationData
        {
            Tokens = tokens.AuthorizationData!.Tokens,
            ClientSettings = new ControllerDefinedClientSettings { AutoStart = Toggle.Disabled, SamlAutoSignIn = Toggle.Disabled }
        });
        Assert.False(_statusProvider.AppSettings.AutoSaml);
        Assert.False(_statusProvider.AppSettings.AutoStart);
        // The controller's choice is also persisted in the settings.
        Assert.False(_settings.UiControllerSettings!.AutoStart);
    }

    [Fact]
    public async Task AnAppWithoutOpenerEndsInTheUnsupportedShortcutAction()
    {
        // The id takes the form site/entitlement/shortcut, matching the Office entitlement in
        // Link.
        var app = new AppTriggeredContractLogic(new() { Id = "Office/Web/https://web.example/" });
        await StartAsync(Link("Office"));
        // Before sign-in, an app trigger is refused.
        Assert.False(Ui(app));
        await SignInAsync(Alice());
        await RunUntilAsync(() => Connected);
        // Lab has no Web entitlement, so this id is refused.
        Assert.False(Ui(new AppTriggeredContractLogic(new() { Id = "Lab/Web/x" })));

        var path = Environment.GetEnvironmentVariable("PATH");
        // With an empty PATH no opener is found. PATH is process-wide, so it is restored in
        // finally.
        Environment.SetEnvironmentVariable("PATH", "");
        try
        {
            // The trigger is accepted; the failure only shows up later as a pending action.
            Assert.True(Ui(app));
            await RunUntilAsync(() => _statusProvider.GetPendingConsumerActions().Any(a => a.Consumable is UnsupportedShortcutConsumable { Source: "Office" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
