using Peers;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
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
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Implementation;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.FIDO2;
using Xunit;

namespace Client.Tests.Mfa;

public sealed class MfaTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mfa").FullName;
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
        Sites = { new() { Name = "Lab", Gateways = { new() { Name = "gw" } } } }
    });

    private readonly TokenProvider _tokens = new();
    private readonly SecureStorage _storage;
    private readonly ControllerCertificateProvider _certificates;
    private readonly ControllerApi _api;
    private readonly ControllerLoginApi _loginApi;
    private readonly ControllerUrl _url;

    public MfaTests()
    {
        _storage = new SecureStorage(_folder);
        _certificates = new ControllerCertificateProvider(_storage);
        _api = new ControllerApi(_tokens, _certificates, new DeviceClaimsHandler(null, true), _storage);
        _loginApi = new ControllerLoginApi(_api, _certificates, _storage, _tokens, false);
        _url = new ControllerUrl(_host.Controller.Url);
        Fido2Wrapper.DeviceFolder = _folder;
    }

    public void Dispose()
    {
        _loginApi.Dispose();
        _host.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>Signs in, on-boarding with the authenticator app's code when asked.</summary>
    private async Task<LoginData> SignInAsync(string user, string password)
    {
        _loginApi.InitializeController(_url, Fingerprint, "local", null, out var provider, out _, out _);
        provider.UserName = user;
        ((CredentialsProvider)provider).Password = password;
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

    private string Fingerprint => _host.Ca.CaPem.GetSha256ThumbprintLower();

    /// <summary>The controller upkeep with its claims token expired, after one pass.</summary>
    private async Task<ControllerLogic> ExpiredAsync(UserActionLifeCycleLogic actions, LoginData loginData)
    {
        var logic = new ControllerLogic(_url, loginData.IdentityProvider, _api, actions, _tokens, _certificates, new NotSuspended(), 3600);
        _tokens.ClaimsTokenValidity = TokenValidity.Expired;
        await logic.ProcessAsync(new Time(1000));
        return logic;
    }

    [Fact]
    public async Task OnBoardingByPushAndBySecurityKeyWithItsPinThenRenewalByTheKey()
    {
        Assert.Equal(Fido2Wrapper.Fido2Result.Ok, Fido2Wrapper.shim_fido2_set_pin(null, "1234"));
        var settings = new SettingsManager(_folder);
        var config = new AppConfiguration(settings, _storage, new NullPlatformTools());
        var status = new StatusProvider(new AppSettings(new Setup(settings, _storage)), config);
        var profile = Profile.FromLink($"{_url.Url}?idp=local&ca={Fingerprint}&name=Lab");
        LoginData loginData = null!;
        foreach (var (user, second) in new[] { ("pat", new LoginAnswer { Push = true }), ("kim", new LoginAnswer { Fido2 = true }) })
        {
            loginData = new LoginData { ControllerUrl = _url, IdentityProvider = profile.IdentityProvider };
            var login = new LoginLogic(loginData, () => false, false, profile, status, config, _loginApi);
            async Task<ConsumerAction?> AnswerAsync(LoginAnswer answer, bool signedIn = false)
            {
                ((LoginRequest)status.GetPendingConsumerActions().Single().Consumable!).Answer(answer);
                Assert.Equal(signedIn, await login.ProcessAsync(null, false, new Time(0)));
                return status.GetPendingConsumerActions().SingleOrDefault();
            }

            await login.ProcessAsync(null, false, new Time(0));
            var mfa = await AnswerAsync(new LoginAnswer { UserName = user, Password = user[0] + "-pw" });
            Assert.EndsWith(user == "pat" ? DisplayMessages.ApprovePush : DisplayMessages.RegisterSecurityKey, mfa!.Message);
            if (user == "kim")
            {
                Assert.True((await AnswerAsync(second))!.PinRequired);
                Assert.False((await AnswerAsync(new LoginAnswer { Fido2 = true, Fido2Pin = "" }))!.PinRequired);
                await AnswerAsync(second);
                Assert.Equal(DisplayMessages.Fido2PinWrong, (await AnswerAsync(new LoginAnswer { Fido2 = true, Fido2Pin = "9999" }))!.ErrorMessage!.Message);
                Assert.Null(_tokens.ClaimsToken);
                await AnswerAsync(second);
            }

            Assert.Null(await AnswerAsync(user == "kim" ? new LoginAnswer { Fido2 = true, Fido2Pin = "1234" } : second, signedIn: true));
            Assert.Equal(user, _tokens.AuthenticationData!.ClaimsToken.UserName);
        }

        var actions = new UserActionLifeCycleLogic(loginData, _api);
        await ExpiredAsync(actions, loginData);
        var renewal = actions.PendingActions.Single();
        var claimsToken = _tokens.ClaimsToken;
        Assert.True(await actions.RespondMfaFido2Async(renewal.Id));
        Assert.True(renewal.PinRequired);
        Assert.True(await actions.RespondMfaFido2Async(renewal.Id, "1234"));
        Assert.Empty(actions.PendingActions);
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
    }

    [Fact]
    public async Task RenewalMfaByCodeKeepsAWrongCodeOpenAndRestartsWhenTheWindowCloses()
    {
        var loginData = await SignInAsync("bob", "b-pw");
        var actions = new UserActionLifeCycleLogic(loginData, _api, mfaWindow: TimeSpan.Zero);
        var logic = await ExpiredAsync(actions, loginData);
        var first = actions.PendingActions.Single();
        Assert.Equal("renewalMfa", first.Kind);
        Assert.True(await actions.RespondAsync(first.Id, "00000"));
        Assert.Equal(401, first.ErrorMessage!.Code);
        Assert.Same(first, actions.PendingActions.Single());

        await actions.ProcessAsync();
        Assert.Empty(actions.PendingActions);
        await logic.ProcessAsync(new Time(2000));
        var second = actions.PendingActions.Single();
        Assert.NotEqual(first.Id, second.Id);

        Assert.True(await actions.RespondAsync(second.Id, _host.Controller.CurrentOtp("bob")));
        Assert.Empty(actions.PendingActions);
        var authorizationData = _tokens.AuthorizationData;
        await logic.ProcessAsync(new Time(3000));
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
        Assert.NotSame(authorizationData, _tokens.AuthorizationData);
    }

    [Fact]
    public async Task TokenRenewalSignsInAgainWithThePasswordGiven()
    {
        var loginData = await SignInAsync("alice", "a-pw");
        loginData.IdentityProvider.ForgetSecrets();
        var actions = new UserActionLifeCycleLogic(loginData, _api);
        var logic = await ExpiredAsync(actions, loginData);
        var claimsToken = _tokens.ClaimsToken;
        Assert.True(await actions.RespondAsync(actions.PendingActions.Single(a => a.Kind == "tokenRenewal").Id, "a-pw"));
        await logic.ProcessAsync(new Time(2000));
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
    }

    private sealed class NotSuspended : ISiteStatusProvider
    {
        public bool Suspended => false;
    }
}
