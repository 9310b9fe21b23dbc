using Peers;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.Constants;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Notifications;
using Shared.Client.Logic.Components.Ui.Notifications.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Implementation;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Xunit;

namespace Client.Tests.Controller;

/// <summary>
/// Drives sign-in and upkeep through ControllerLoginApi and ControllerLogic against a peer host,
/// with storage in a temp folder removed in Dispose.
/// </summary>
public sealed class ControllerSignInTests : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("signin").FullName;
    /// <summary>
    /// alice reaches both sites and signs in directly; bob reaches only Lab and must on-board with
    /// a one-time code.
    /// </summary>
    private readonly PeerHost _host = PeerHost.Start(new PeersConfig
    {
        Users =
        {
            new() { Name = "alice", Password = "a-pw", Sites = { "Office", "Lab" } },
            new() { Name = "bob", Password = "b-pw", Sites = { "Lab" }, Mfa = true }
        },
        Sites = { new() { Name = "Office", Gateways = { new() { Name = "gw1" } } }, new() { Name = "Lab", Gateways = { new() { Name = "gw2" } } } }
    });

    private readonly TokenProvider _tokens = new();
    private readonly ControllerCertificateProvider _certificates;
    private readonly ControllerApi _api;
    private readonly ControllerLoginApi _loginApi;
    private readonly ControllerUrl _url;

    public ControllerSignInTests()
    {
        var storage = new SecureStorage(_dataFolder);
        _certificates = new ControllerCertificateProvider(storage);
        // As in DeviceClaimsTests, true turns device scripts off, so no script runs here.
        _api = new ControllerApi(_tokens, _certificates, new DeviceClaimsHandler(null, true), storage);
        _loginApi = new ControllerLoginApi(_api, _certificates, storage, _tokens, false);
        _url = new ControllerUrl(_host.Controller.Url);
    }

    public void Dispose()
    {
        _loginApi.Dispose();
        _host.Dispose();
        Directory.Delete(_dataFolder, true);
    }

    private string CaFingerprint => _host.Ca.CaPem.GetSha256ThumbprintLower();

    private LoginData Initialize(string user, string password)
    {
        // The null is the next CA fingerprint, so only the current fingerprint is accepted.
        _loginApi.InitializeController(_url, CaFingerprint, "local", null, out var provider, out _, out _);
        provider.UserName = user;
        ((CredentialsProvider)provider).Password = password;
        return new LoginData { ControllerUrl = _url, IdentityProvider = provider };
    }

    private async Task<LoginData> SignInAsync(string user, string password)
    {
        var loginData = Initialize(user, password);
        await _loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
        return loginData;
    }

    [Fact]
    public async Task SignInKeepsTokensAndCertificateAndAWrongPasswordClearsThem()
    {
        await SignInAsync("alice", "a-pw");

        Assert.Equal("alice", _tokens.AuthenticationData!.ClaimsToken.UserName);
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
        // The sites are expected in the order the user lists them.
        Assert.Equal(["Office", "Lab"], _tokens.AuthorizationData!.Tokens.Select(token => token.SiteInfo.Name));
        Assert.Equal("gw2", _tokens.GetEntitlementToken("Lab")!.SiteInfo.Gateways.Single().Name);
        Assert.NotNull(_certificates.VpnCertificate);

        // A failed sign-in on the same api clears the tokens and certificate the earlier sign-in
        // left.
        var refused = await Assert.ThrowsAsync<ErrorMessageException>(() => SignInAsync("alice", "wrong"));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, refused.Message);
        Assert.Null(_tokens.ClaimsToken);
        Assert.Null(_tokens.AuthorizationData);
        Assert.Null(_certificates.VpnCertificate);
    }

    [Fact]
    public void CaMustMatchTheFingerprintOrTheNextOne()
    {
        // A fingerprint that does not match the host CA.
        var other = new string('0', 64);
        var refused = Assert.Throws<ErrorMessageException>(() => _loginApi.InitializeController(_url, other, "local", other, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidCertificateError, refused.Message);

        // A match on the next fingerprint is enough; the returned fingerprint is the one that
        // matched, not the one passed first.
        _loginApi.InitializeController(_url, other, "local", CaFingerprint, out var provider, out var certificate, out var fingerprint);
        Assert.Equal("local", provider.Name);
        Assert.Equal(CaFingerprint, certificate.GetSha256ThumbprintLower());
        Assert.Equal(CaFingerprint, fingerprint);
        Assert.True(_loginApi.IsControllerInitialized());

        // A failing initialization also drops the initialized state from the call before.
        Assert.Throws<ErrorMessageException>(() => _loginApi.InitializeController(_url, CaFingerprint, "unknown", null, out _, out _, out _));
        Assert.False(_loginApi.IsControllerInitialized());
    }

    [Fact]
    public async Task OnBoardingAsksForAOneTimeCodeAndTheCodeCompletesTheSignIn()
    {
        var loginData = Initialize("bob", "b-pw");
        var required = await Assert.ThrowsAsync<OnBoardingOtpException>(() => _loginApi.LoginAsync(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal("bob", required.Username);
        Assert.Null(_tokens.ClaimsToken);

        loginData.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
        Assert.IsType<SecretOtp>(loginData.OnBoardingOtpSeed);
        // A wrong one-time code must report an error and never trigger failover.
        _loginApi.OnCollectiveFailoverTriggered += () => Assert.Fail("failover");
        var refused = await Assert.ThrowsAsync<ErrorMessageException>(() => _loginApi.LoginWithOnBoardingOtpAsync(loginData, "000000", () => false));
        Assert.Equal("The one-time code is wrong.", refused.Message);
        await _loginApi.LoginWithOnBoardingOtpAsync(loginData, _host.Controller.CurrentOtp("bob"), () => false);

        Assert.Equal("bob", _tokens.AuthenticationData!.ClaimsToken.UserName);
        Assert.Equal("Lab", _tokens.AuthorizationData!.Tokens.Single().SiteInfo.Name);
        Assert.NotNull(_certificates.VpnCertificate);
    }

    [Fact]
    public async Task UserActionsAreListedAndAnsweredById()
    {
        var loginData = await SignInAsync("alice", "a-pw");
        // The two identical messages of the day collapse into one motd action, as the list below
        // shows.
        loginData.Consumables.AddRange([MotdConsumable.GetFullScreen("ctl", "Hello"), MotdConsumable.GetFullScreen("ctl", "Hello"), new PasswordWarningConsumable("Soon", DateTime.UtcNow)]);
        var renewed = false;
        PostAuthenticationResponse? mfaToken = null;
        var actions = new UserActionLifeCycleLogic(loginData, _api);
        await actions.ConsumeAsync(loginData.Consumables);
        await actions.ConsumeAsync(new TokenRenewalConsumable(() => renewed = true));
        await actions.ConsumeAsync(new RenewalMfaConsumable("Code?", response => mfaToken = response, () => { }, () => { }, () => { }));
        Assert.Empty(loginData.Consumables);
        Assert.Equal(["motd", "passwordExpiration", "tokenRenewal", "renewalMfa"], actions.PendingActions.Select(action => action.Kind));

        // With the password action gone the list is motd, tokenRenewal, renewalMfa, so index 2 is
        // the MFA action and index 1 the renewal.
        actions.RemoveRequests(typeof(PasswordExpirationAction));
        var mfa = actions.PendingActions[2];
        // RespondAsync is true for any known id even when the code is refused; the 401 stays on
        // the action, the callback is not called and the action remains pending.
        Assert.True(await actions.RespondAsync(mfa.Id, "000000"));
        Assert.Equal(401, mfa.ErrorMessage!.Code);
        Assert.Null(mfaToken);

        // Answering the renewal stores the new password on the provider, runs the renewal callback
        // and removes the action.
        Assert.True(await actions.RespondAsync(actions.PendingActions[1].Id, "new-pw"));
        Assert.True(renewed);
        Assert.Equal("new-pw", ((CredentialsProvider)loginData.IdentityProvider).Password);
        // An unknown id returns false instead of throwing.
        Assert.False(await actions.RespondAsync("unknown", null));
        Assert.Equal(["motd", "renewalMfa"], actions.PendingActions.Select(action => action.Kind));
    }

    private ControllerLogic Upkeep(LoginData loginData, UserActionLifeCycleLogic? actions = null) =>
        new(_url, loginData.IdentityProvider, _api, actions ?? new UserActionLifeCycleLogic(loginData, _api), _tokens, _certificates, new NotSuspended(), 3600);

    [Fact]
    public async Task UpkeepRefreshesTheClaimsTokenFetchesEntitlementsAndRequestsTheVpnCertificate()
    {
        // Short token lifetimes, plus a password expiring in three days, which the refresh turns
        // into a passwordExpiration action.
        _host.Config.Controller.ClaimsTokenSeconds = _host.Config.Controller.EntitlementTokenSeconds = 60;
        _host.Config.Users[0].PasswordExpires = DateTime.UtcNow.AddDays(3);
        var loginData = await SignInAsync("alice", "a-pw");
        var actions = new UserActionLifeCycleLogic(loginData, _api);
        var logic = Upkeep(loginData, actions);

        var claimsToken = _tokens.ClaimsToken;
        // Each validity value is forced so that one pass exercises one upkeep branch.
        _tokens.ClaimsTokenValidity = TokenValidity.Expiring;
        await logic.ProcessAsync(new Time(1));
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
        Assert.Equal(TokenValidity.Valid, _tokens.ClaimsTokenValidity);
        Assert.Equal("passwordExpiration", actions.PendingActions.Single().Kind);

        var authorizationData = _tokens.AuthorizationData;
        _tokens.EntitlementTokensValidity = TokenValidity.Expired;
        await logic.ProcessAsync(new Time(2));
        Assert.NotSame(authorizationData, _tokens.AuthorizationData);
        Assert.Equal(TokenValidity.Valid, _tokens.EntitlementTokensValidity);

        // With the login tokens cleaned, the next pass has to request a VPN certificate again and
        // records a time shift.
        _certificates.CleanLoginTokens();
        await logic.ProcessAsync(new Time(3));
        Assert.NotNull(_certificates.VpnCertificate);
        Assert.NotNull(_certificates.TimeShift);
    }

    [Fact]
    public async Task RefusedCredentialsCountDownToTheErrorMessage()
    {
        var loginData = await SignInAsync("alice", "a-pw");
        var logic = Upkeep(loginData);
        var reported = new List<ConsoleMessage>();
        // The handler is a shared singleton, so messages are filtered by this controller's URL to
        // ignore other tests.
        ErrorMessageNotificationHandler.Instance.OnMessageReported += message =>
        {
            if (message.Source == _url.ToString())
            {
                reported.Add(message);
            }
        };
        // Changing the password on the host makes every refresh from here on fail.
        _host.Config.Users[0].Password = "changed";
        _tokens.ClaimsTokenValidity = TokenValidity.Expired;

        // One report per pass: warnings until the last, the one before it saying one try is left,
        // then an error, after which the stored password is cleared.
        for (var pass = 1; pass <= ControllerIntervals.CredentialsExpiredRetryCount; pass++)
        {
            await logic.ProcessAsync(new Time(pass * 1000));
        }

        Assert.Equal(ControllerIntervals.CredentialsExpiredRetryCount, reported.Count);
        Assert.All(reported.SkipLast(1), message => Assert.Equal(ConsoleMessage.MessageType.Warning, message.Type));
        Assert.EndsWith(DisplayMessages.OneShotTryLeft, reported[^2].Message);
        Assert.Equal((ConsoleMessage.MessageType.Error, DisplayMessages.CredentialsExpired), (reported[^1].Type, reported[^1].Message));
        Assert.Null(((CredentialsProvider)loginData.IdentityProvider).Password);
    }

    /// <summary>
    /// Keeps upkeep from treating the sites as suspended.
    /// </summary>
    private sealed class NotSuspended : ISiteStatusProvider
    {
        public bool Suspended => false;
    }
}
