using Peers;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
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
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Enums;
using Xunit;

namespace Client.Tests.ExternalCertificate;

/// <summary>
/// Sign-in through SAML, OIDC and client certificates against a peer host, plus token renewal over
/// the same providers.
/// </summary>
public sealed class ExternalCertificateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Both external providers sign in as alice; carol and dave exist for the certificate provider.
    /// </summary>
    private readonly PeerHost _host = PeerHost.Start(new PeersConfig
    {
        Users = { new() { Name = "alice", Sites = { "Office" } }, new() { Name = "carol", Sites = { "Office" } }, new() { Name = "dave", Sites = { "Office" } } },
        Sites = { new() { Name = "Office", Gateways = { new() { Name = "gw1" } } } },
        Controller = { IdentityProviders = { new() { Name = "saml", Type = "Saml", User = "alice" }, new() { Name = "oidc", Type = "Oidc", User = "alice" }, new() { Name = "cert", Type = "Certificate" } } }
    });

    private readonly TokenProvider _tokens = new();
    private readonly ControllerCertificateProvider _certificates;
    private readonly StatusProvider _status;
    private readonly AppConfiguration _config;
    private readonly ControllerApi _api;
    private readonly ControllerLoginApi _loginApi;
    /// <summary>
    /// Redirects are not followed so each hop's Location header can be read, and the host's
    /// certificate is accepted without validation.
    /// </summary>
    private readonly HttpClient _browser = new(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    private Profile _profile = null!;

    public ExternalCertificateTests()
    {
        var settings = new SettingsManager(_folder);
        var storage = new SecureStorage(_folder);
        var store = new CertificateStore(Directory.CreateDirectory(Path.Combine(_folder, "certificates")).FullName);
        // carol's token needs the PIN 1234 and dave's none, which is what the certificate list
        // reports.
        _host.Ca.WriteUserToken("carol", "1234", Path.Combine(store.Folder, "carol.p12"));
        _host.Ca.WriteUserToken("dave", null, Path.Combine(store.Folder, "dave.p12"));
        _config = new AppConfiguration(settings, storage, new NullPlatformTools(), store);
        _status = new StatusProvider(new AppSettings(new Setup(settings, storage)), _config);
        _certificates = new ControllerCertificateProvider(storage);
        _api = new ControllerApi(_tokens, _certificates, new DeviceClaimsHandler(null, true), storage);
        _loginApi = new ControllerLoginApi(_api, _certificates, storage, _tokens, false);
    }

    public void Dispose()
    {
        _loginApi.Dispose();
        _host.Dispose();
        Directory.Delete(_folder, true);
    }

    private LoginLogic NewLogin(string provider, bool autoLogin = false)
    {
        // The profile is built once per test, so later calls keep the provider named first.
        _profile ??= Profile.FromLink($"{_host.Controller.Url}?idp={provider}&ca={_host.Ca.CaPem.GetSha256ThumbprintLower()}&name=Office");
        return new LoginLogic(LoginData, () => autoLogin, false, _profile, _status, _config, _loginApi);
    }

    private LoginData LoginData => new() { ControllerUrl = _profile.ControllerUrl, IdentityProvider = _profile.IdentityProvider };

    private (ConnectedLogicFactory, SiteStatusProvider, UserActionLifeCycleLogic, ControllerLogic) Connect()
    {
        var factory = new ConnectedLogicFactory(_tokens, _certificates, _api, new DeviceClaimsHandler(null, true), new ActionCenter(), _status);
        var (siteStatus, actions) = (factory.CreateSiteStatusProvider(LoginData), factory.CreateUserActionLifeCycleLogic(LoginData));
        return (factory, siteStatus, actions, factory.CreateControllerLogic(LoginData, actions, siteStatus));
    }

    /// <summary>
    /// One pass of the login logic; true once signed in.
    /// </summary>
    private static Task<bool> PassAsync(LoginLogic login) => login.ProcessAsync(null, false, new Time(0));

    /// <summary>
    /// Exactly one consumer action must be pending whenever this is read.
    /// </summary>
    private ConsumerAction Action => _status.GetPendingConsumerActions().Single();

    private void Answer(LoginAnswer answer) => ((LoginRequest)Action.Consumable!).Answer(answer);

    // Plays the browser.
    private async Task<string> BrowseAsync(string url) => (await _browser.GetAsync(url)).Headers.Location!.ToString();

    [Fact]
    public async Task AutoSamlStartsTheExternalSignInWhoseCallbackSignsInToConnectedSites()
    {
        _status.AppSettings.AutoSaml = true;
        var login = NewLogin("saml");
        Assert.False(await PassAsync(login));
        var contract = ConsumerActionContract.FromAction(Action);
        // AutoSaml opens the external sign-in without a user answer, so the action belongs to no
        // live app instance.
        Assert.Equal((IdentityProviderKind.External, Guid.Empty), (contract.IdentityProvider, contract.LiveAppInstance));

        var callback = await BrowseAsync(contract.ExternalSignInUrl!);
        // A callback whose state was altered is refused; the untouched one succeeds.
        Assert.False(_status.CompleteExternalSignIn(callback.Replace("state=", "state=0")));
        Assert.True(_status.CompleteExternalSignIn(callback));
        Assert.True(await PassAsync(login));

        Assert.Equal("alice", _tokens.AuthenticationData!.ClaimsToken.UserName);

        var (factory, siteStatus, actions, controller) = Connect();
        using var driver = factory.CreateVpnDriverLogic(siteStatus);
        using var sites = factory.CreateSitesLogic(_tokens, actions, siteStatus);
        siteStatus.UpdateSiteConfig();
        // Up to 300 passes of 100 ms each, about 30 seconds, for the site to come online.
        for (var pass = 0; pass < 300 && sites.Status != LogicStatus.Online; pass++)
        {
            var now = Time.GetTimeInSecondsSinceStart();
            await controller.ProcessAsync(now);
            driver.Process(now);
            var changed = siteStatus.GetSitesOnChange(out var reported);
            sites.SynchronizeSites(reported, changed, now);
            await Task.Delay(100);
        }

        Assert.Equal("connected", siteStatus.Sites.Statuses["Office"].Status);

        _tokens.ClaimsTokenValidity = TokenValidity.Expiring;
        await controller.ProcessAsync(new Time(1000));
        var renewal = actions.PendingActions.Single();
        // An empty answer starts the external renewal; the browser hop then completes it.
        Assert.True(await actions.RespondAsync(renewal.Id, ""));
        Assert.True(_status.CompleteExternalSignIn(await BrowseAsync(renewal.ExternalSignIn!.Url)));
        await controller.ProcessAsync(new Time(2000));
        // The renewal consumes the SAML assertion.
        Assert.False(((SamlProvider)_profile.IdentityProvider).HasAssertion);
    }

    [Fact]
    public async Task SwitchUserExternalForgetsTheRefreshTokenThatSignsInSilently()
    {
        var ui = Guid.NewGuid();
        var login = NewLogin("oidc");
        await PassAsync(login);
        // The live app instance named in the answer owns the external sign-in.
        Answer(new LoginAnswer { LiveAppInstance = ui });
        Assert.False(await PassAsync(login));
        Assert.Equal(ui, Action.ExternalSignIn!.LiveAppInstance);
        var cancelled = Action.ExternalSignIn.Url;
        Answer(new LoginAnswer { Cancel = true });
        await PassAsync(login);
        // The URL of a cancelled attempt no longer completes a sign-in.
        Assert.False(_status.CompleteExternalSignIn(await BrowseAsync(cancelled)));
        Answer(new LoginAnswer { LiveAppInstance = ui });
        await PassAsync(login);
        Assert.True(_status.CompleteExternalSignIn(await BrowseAsync(Action.ExternalSignIn.Url)));
        Assert.True(await PassAsync(login));
        Assert.NotNull(_config.SecureStorage.FetchOidcRefreshToken("oidc"));

        // With auto login the stored refresh token signs in with no action.
        var silent = NewLogin("oidc", autoLogin: true);
        Assert.True(await PassAsync(silent));
        Assert.True(((SamlProvider)_profile.IdentityProvider).RememberMe);

        var switching = NewLogin("oidc");
        await PassAsync(switching);
        // Switching user forces a fresh login prompt and drops the stored refresh token.
        Answer(new LoginAnswer { LiveAppInstance = ui, SwitchUser = true });
        Assert.False(await PassAsync(switching));
        Assert.Contains("prompt=login", Action.ExternalSignIn!.Url);
        Assert.Null(_config.SecureStorage.FetchOidcRefreshToken("oidc"));
    }

    [Fact]
    public async Task CertificateSignInWithoutAndWithPinReportsAWrongPin()
    {
        var login = NewLogin("cert");
        Assert.False(await PassAsync(login));
        var listed = ConsumerActionContract.FromAction(Action).Certificates!;
        Assert.Equal([("carol", true), ("dave", false)], listed.Select(c => (c.Subject, c.RequiresPin)));
        // dave's certificate has no PIN, so choosing it signs in at once.
        Answer(new LoginAnswer { UserName = listed[1].Thumbprint });
        Assert.True(await PassAsync(login));
        Assert.Equal("dave", _tokens.AuthenticationData!.ClaimsToken.UserName);

        login = NewLogin("cert");
        await PassAsync(login);
        Answer(new LoginAnswer { UserName = listed[0].Thumbprint });
        // carol's certificate needs a PIN, so choosing it alone is not enough.
        Assert.False(await PassAsync(login));
        Answer(new LoginAnswer { Cancel = true });
        await PassAsync(login);
        // After cancelling, a PIN without a chosen certificate does not sign in.
        Answer(new LoginAnswer { Password = "1234" });
        Assert.False(await PassAsync(login));
        Answer(new LoginAnswer { UserName = listed[0].Thumbprint, Password = "0000" });
        Assert.False(await PassAsync(login));
        // A wrong PIN keeps the action open with the error and PinRequired set; the next answer
        // needs only the PIN.
        Assert.Equal((DisplayMessages.WrongPin, true), (Action.ErrorMessage?.Message, Action.PinRequired));
        Answer(new LoginAnswer { Password = "1234" });
        Assert.True(await PassAsync(login));
        Assert.Equal("carol", _tokens.AuthenticationData!.ClaimsToken.UserName);
    }

    [Fact]
    public async Task CertificateRenewalAsksForThePinOnlyWhenItIsNotCached()
    {
        // With PIN caching the renewal reuses the cached PIN and raises no action.
        _status.AppSettings.PinCaching = true;
        var login = NewLogin("cert");
        await PassAsync(login);
        Answer(new LoginAnswer { UserName = _config.CertificateStore!.List()[0].Thumbprint, Password = "1234" });
        Assert.True(await PassAsync(login));
        var provider = (CertificateProvider)_profile.IdentityProvider;
        var (_, _, actions, upkeep) = Connect();

        var claimsToken = _tokens.ClaimsToken;
        _tokens.ClaimsTokenValidity = TokenValidity.Expired;
        await upkeep.ProcessAsync(new Time(1000));
        Assert.Empty(actions.PendingActions);
        // The old token is read before the assignment, so the variable holds the renewed token for
        // the final comparison.
        Assert.NotEqual(claimsToken, claimsToken = _tokens.ClaimsToken);
        Assert.Equal("1234", provider.SecureCertificate!.Password);

        provider.SecureCertificate.RemoveCertificatePin();
        _tokens.ClaimsTokenValidity = TokenValidity.Expired;
        // Without a cached PIN a direct authentication fails instead of asking.
        await Assert.ThrowsAsync<CryptographicCachedPinException>(() => _api.PostAuthenticationAsync(provider));

        _status.AppSettings.PinCaching = false;
        _tokens.ClaimsTokenValidity = TokenValidity.Expiring;
        await upkeep.ProcessAsync(new Time(2000));
        var renewal = actions.PendingActions.Single();
        // With caching off the renewal becomes an action that asks for the PIN.
        Assert.Equal((IdentityProviderKind.Certificate, true), (renewal.ProviderKind, renewal.PinRequired));
        Assert.True(await actions.RespondAsync(renewal.Id, ""));
        // An empty PIN is reported as wrong and the action stays open.
        Assert.Equal(DisplayMessages.WrongPin, renewal.ErrorMessage?.Message);
        Assert.True(await actions.RespondAsync(renewal.Id, "1234"));
        await upkeep.ProcessAsync(new Time(3000));
        Assert.Empty(actions.PendingActions);
        Assert.NotEqual(claimsToken, _tokens.ClaimsToken);
        // The PIN used for the renewal is not kept once caching is off.
        Assert.Null(provider.SecureCertificate.Password);
    }
}
