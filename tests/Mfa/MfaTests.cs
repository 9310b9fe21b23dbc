using Peers;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Implementation;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Enums;
using Shared.FIDO2;
using Xunit;

namespace Client.Tests.Mfa;

public sealed class MfaTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mfa").FullName;
    /// <summary>
    /// Each test instance starts its own host, so a test may change its Config. alice has no MFA,
    /// bob answers by code, pat's push is approved automatically and kim uses a security key.
    /// </summary>
    private readonly PeerHost _host = PeerHost.Start(new PeersConfig
    {
        Controller = { OnBoardingSeconds = 0 },
        Users =
        {
            new() { Name = "alice", Password = "a-pw", Sites = { "Lab" } },
            new() { Name = "bob", Password = "b-pw", Sites = { "Lab" }, Mfa = true },
            new() { Name = "pat", Password = "p-pw", Sites = { "Lab" }, Mfa = true, MfaType = "Push", ApprovesPush = true },
            new() { Name = "kim", Password = "k-pw", Sites = { "Lab" }, Mfa = true, MfaType = "Fido2" }
        },
        Sites = { new() { Name = "Lab", Gateways = { new() { Name = "gw" } }, Entitlements = { new() { Name = "ssh" } }, Remedies = { new() { Entitlement = "ssh", Type = "password", ClaimSuffix = "pw" } } } }
    });

    private readonly TokenProvider _tokens = new();
    private readonly SecureStorage _storage;
    private readonly ControllerCertificateProvider _certificates;
    private readonly ControllerApi _api;
    private readonly ControllerLoginApi _loginApi;
    private readonly ControllerUrl _url;
    private readonly AppConfiguration _config;
    private readonly StatusProvider _status;

    public MfaTests()
    {
        _storage = new SecureStorage(_folder);
        _certificates = new ControllerCertificateProvider(_storage);
        _api = new ControllerApi(_tokens, _certificates, new DeviceClaimsHandler(null, true), _storage);
        _loginApi = new ControllerLoginApi(_api, _certificates, _storage, _tokens, false);
        _url = new ControllerUrl(_host.Controller.Url);
        var settings = new SettingsManager(_folder);
        _config = new AppConfiguration(settings, _storage, new NullPlatformTools());
        _status = new StatusProvider(new AppSettings(new Setup(settings, _storage)), _config);
        // This setting is static and shared by every test.
        Fido2Wrapper.DeviceFolder = _folder;
    }

    public void Dispose()
    {
        _loginApi.Dispose();
        _host.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Fingerprint => _host.Ca.CaPem.GetSha256ThumbprintLower();

    /// <summary>
    /// Passwords follow the user's first letter, so "alice" signs in with "a-pw". When the
    /// controller demands onboarding, the host's current OTP for that user completes it.
    /// </summary>
    private async Task<LoginData> SignInAsync(string user)
    {
        _loginApi.InitializeController(_url, Fingerprint, "local", null, out var provider, out _, out _);
        provider.UserName = user;
        ((CredentialsProvider)provider).Password = user[0] + "-pw";
        var loginData = new LoginData { ControllerUrl = _url, IdentityProvider = provider };
        try
        {
            await _loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
        }
        catch (OnBoardingOtpException)
        {
            loginData.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
            await _loginApi.LoginWithOnBoardingOtpAsync(loginData, _host.Controller.CurrentOtp(user), () => false);
        }

        return loginData;
    }

    /// <summary>
    /// Forces the claims token to expired and runs one pass, which raises the renewal action on the
    /// given lifecycle logic.
    /// </summary>
    private async Task<ControllerLogic> ExpiredAsync(UserActionLifeCycleLogic actions, LoginData loginData)
    {
        var logic = new ControllerLogic(_url, loginData.IdentityProvider, _api, actions, _tokens, _certificates, new SiteStatusProvider(_tokens, _url), 3600);
        _tokens.ClaimsTokenValidity = TokenValidity.Expired;
        await logic.ProcessAsync(new Time(1000));
        return logic;
    }

    [Fact]
    public async Task OnBoardingByPushAndByKeyWithPinThenRenewalByKey()
    {
        // This is the PIN of the emulated key. Both kim's registration and the later renewal must
        // give it.
        Fido2Wrapper.shim_fido2_set_pin(null, "1234");
        var profile = Profile.FromLink($"{_url.Url}?idp=local&ca={Fingerprint}&name=Lab");
        LoginData loginData = null!;
        foreach (var user in new[] { "pat", "kim" })
        {
            loginData = new LoginData { ControllerUrl = _url, IdentityProvider = profile.IdentityProvider };
            var login = new LoginLogic(loginData, () => false, false, profile, _status, _config, _loginApi);
            // Answers the one pending login request, runs one login pass and returns what is
            // pending next, which is null once the login is done. Single throws if there are no
            // requests or several.
            async Task<ConsumerAction?> AnswerAsync(string? code, string? password = null)
            {
                ((LoginRequest)_status.GetPendingConsumerActions().Single().Consumable!).Answer(new LoginAnswer { UserName = user, Password = password, Code = code });
                await login.ProcessAsync(null, false, new Time(0));
                return _status.GetPendingConsumerActions().SingleOrDefault();
            }

            await login.ProcessAsync(null, false, new Time(0));
            Assert.EndsWith(user == "pat" ? DisplayMessages.ApprovePush : DisplayMessages.RegisterSecurityKey, (await AnswerAsync(null, user[0] + "-pw"))!.Message);
            if (user == "kim")
            {
                // The key rounds first ask for a PIN. A wrong PIN reports Fido2PinWrong without
                // issuing a claims token, and the login finishes with 1234.
                Assert.True((await AnswerAsync(""))!.PinRequired);
                Assert.False((await AnswerAsync(""))!.PinRequired);
                await AnswerAsync("");
                Assert.Equal(DisplayMessages.Fido2PinWrong, (await AnswerAsync("9999"))!.ErrorMessage!.Message);
                Assert.Null(_tokens.ClaimsToken);
                await AnswerAsync("");
            }

            Assert.Null(await AnswerAsync(user == "kim" ? "1234" : ""));
            Assert.Equal(user, _tokens.AuthenticationData!.ClaimsToken.UserName);
        }

        // loginData is kim's from the last pass, so the renewal goes through her security key.
        var actions = new UserActionLifeCycleLogic(loginData, _api);
        await ExpiredAsync(actions, loginData);
        var renewal = actions.PendingActions.Single();
        var claimsToken = _tokens.ClaimsToken;
        // An empty response is accepted but only turns the action into a PIN request.
        Assert.True(await actions.RespondAsync(renewal.Id, ""));
        Assert.True(renewal.PinRequired);
        Assert.True(await actions.RespondAsync(renewal.Id, "1234"));
        Assert.Empty(actions.PendingActions);
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
    }

    [Fact]
    public async Task RenewalMfaByCodeKeepsAWrongCodeOpenAndRestartsWhenItsWindowEnds()
    {
        var loginData = await SignInAsync("bob");
        // A zero MFA window makes the open action expire at the next ProcessAsync.
        var actions = new UserActionLifeCycleLogic(loginData, _api, mfaWindow: TimeSpan.Zero);
        var logic = await ExpiredAsync(actions, loginData);
        var first = actions.PendingActions.Single();
        // A wrong code is accepted as a response but records a 401 and keeps the same action open
        // for another try.
        Assert.True(await actions.RespondAsync(first.Id, "00000"));
        Assert.Equal(401, first.ErrorMessage!.Code);
        Assert.Same(first, actions.PendingActions.Single());

        await actions.ProcessAsync();
        Assert.Empty(actions.PendingActions);
        // Once the action is gone, the next controller pass starts a new one with a new id.
        await logic.ProcessAsync(new Time(2000));
        var second = actions.PendingActions.Single();
        Assert.NotEqual(first.Id, second.Id);
        Assert.True(await actions.RespondAsync(second.Id, _host.Controller.CurrentOtp("bob")));
        Assert.Empty(actions.PendingActions);
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
    }

    [Fact]
    public async Task TokenRenewalSignsInAgainWithThePasswordGiven()
    {
        var loginData = await SignInAsync("alice");
        // With the remembered password gone, renewal must ask for it and use the answer.
        loginData.IdentityProvider.ForgetSecrets();
        var actions = new UserActionLifeCycleLogic(loginData, _api);
        var logic = await ExpiredAsync(actions, loginData);
        var claimsToken = _tokens.ClaimsToken;
        Assert.True(await actions.RespondAsync(actions.PendingActions.Single(a => a.Kind == "tokenRenewal").Id, "a-pw"));
        await logic.ProcessAsync(new Time(2000));
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
    }

    [Theory]
    [InlineData("password")]
    [InlineData("reason")]
    public async Task PasswordOrReasonRemedyBringsTheSiteUp(string remedyType)
    {
        // Two remedies of the same type sit on ssh, so the loop must answer each pending one in
        // turn.
        _host.Config.Sites[0].Remedies[0].Type = remedyType;
        _host.Config.Sites[0].Remedies.Add(new() { Entitlement = "ssh", Type = remedyType, ClaimSuffix = "pw2" });
        var loginData = await SignInAsync("alice");
        var factory = new ConnectedLogicFactory(_tokens, _certificates, _api, new(null, true), new ActionCenter(), _status, new RemedyConsumer(_status, _api));
        using var siteStatus = factory.CreateSiteStatusProvider(loginData);
        using var driver = factory.CreateVpnDriverLogic(siteStatus);
        using var actions = factory.CreateUserActionLifeCycleLogic(loginData);
        using var sites = factory.CreateSitesLogic(_tokens, actions, siteStatus);
        siteStatus.UpdateSiteConfig();
        var incoming = new EmpowerIncomingContractLogic(_status, _config);
        // Runs at most 300 passes of about 100 ms each. Each pass drives the VPN driver, hands
        // changed site states to the sites logic and answers a pending remedy the way an incoming
        // app message would.
        for (var pass = 0; pass < 300 && sites.Status != LogicStatus.Online; pass++)
        {
            var now = Time.GetTimeInSecondsSinceStart();
            driver.Process(now);
            var changed = siteStatus.GetSitesOnChange(out var reported);
            sites.SynchronizeSites(reported, changed, now);
            if (_status.GetPendingConsumerActions().SingleOrDefault() is { } remedy)
            {
                await (remedyType == "password"
                    ? new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = remedy.Id, Password = "a-pw" }).ExecuteAsync(incoming)
                    : new RespondReasonContractLogic(new RespondReasonContract { Id = remedy.Id, Reason = "maintenance" }).ExecuteAsync(incoming));
                // The kind is "remedy" plus the capitalised type, so "password" gives
                // "remedyPassword".
                Assert.Equal("remedy" + char.ToUpperInvariant(remedyType[0]) + remedyType[1..], remedy.Kind);
            }

            await Task.Delay(100);
        }

        Assert.Equal(LogicStatus.Online, sites.Status);
        Assert.Empty(_status.GetPendingConsumerActions());
    }
}
