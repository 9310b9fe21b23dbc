using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Peers;
using Shared.Client.Communication.Rest.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Xunit;

namespace Client.Tests.Controller;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own peer host, and config
/// changes made in one test stay in that test.
/// </summary>
public sealed class ControllerFetcherTests : IDisposable
{
    private static readonly DeviceInfo Device = new() { DeviceId = "dev-1", Hostname = "laptop", Os = "Linux" };

    /// <summary>
    /// bob has Mfa set, which makes his first sign-in end in on-boarding instead of a claims token.
    /// </summary>
    private readonly PeerHost _host = PeerHost.Start(new PeersConfig
    {
        Users =
        {
            new() { Name = "alice", Password = "a-pw", Sites = { "Office" } },
            new() { Name = "bob", Password = "b-pw", Sites = { "Office" }, Mfa = true }
        },
        Sites =
        {
            new()
            {
                Name = "Office", Description = "Office network", Gateways = { new() { Name = "gw1", Weight = 3 } },
                Entitlements = { new() { Name = "wiki", Hosts = { "wiki.office:443" } } }
            }
        },
        Controller = { DeviceScripts = { new() { Name = "fw.sh", Content = "ufw status" } } }
    });

    private readonly Recorder _recorder;
    private readonly ControllerFetcher _fetcher;

    public ControllerFetcherTests()
    {
        // The recorder sits between the fetcher and the REST client so tests can check each
        // location, header and raw response; the client trusts only the host CA.
        _recorder = new Recorder(new RestFetcher(_host.Controller.Url, _host.Ca.CaPem));
        // The same address comes back as the gateway host and is the value used for
        // VerifiedDnsNames in the script test.
        _fetcher = new ControllerFetcher(_recorder, "127.0.0.1");
        _fetcher.Connect();
    }

    public void Dispose()
    {
        _fetcher.Dispose();
        _host.Dispose();
    }

    [Fact]
    public void SignInAuthorizeCertificatesScriptsLogsAndLogout()
    {
        Assert.Equal(_host.Ca.CaPem.Trim(), _fetcher.GetCaCertificate().Trim());
        var provider = Provider("alice", "a-pw");
        Assert.Equal("local", _fetcher.GetProviderById(provider.Id).Name);
        // A wrong password must surface as a 401, not as an empty token.
        Assert.Throws<HttpUnauthorizedException>(() => _fetcher.GetClaimsToken(Provider("alice", "wrong"), Device, null, null));

        var auth = _fetcher.GetClaimsToken(provider, Device, null, null);
        Assert.Equal("alice", auth.ClaimsToken.UserName);
        Assert.True(auth.ClaimsToken.Expires > DateTime.UtcNow);
        var token = _fetcher.RefreshClaimsToken(auth.ClaimsToken);
        Assert.Equal("alice", token.UserName);

        var data = _fetcher.Authorize(token, new DeviceClaimsToken { DeviceId = "dev-1", Claims = { ["os"] = "Linux" } });
        var site = Assert.Single(data.Tokens);
        Assert.Equal(("Office", "Office network"), (site.SiteInfo.Name, site.SiteInfo.Description));
        var gateway = Assert.Single(site.SiteInfo.Gateways);
        // The port is assigned by the host when it starts, so it is read back from its config
        // rather than fixed.
        Assert.Equal(("gw1", "127.0.0.1", _host.Config.Sites[0].Gateways[0].Port, 3), (gateway.Name, gateway.Host, gateway.Port, gateway.Weight));
        Assert.Equal("wiki", Assert.Single(data.SiteEntitlements["Office"].Entitlements).Name);
        // The site token has to verify on the controller as an "entitlement" token, not merely be
        // present.
        Assert.NotNull(_host.Controller.VerifyToken(site.Token, "entitlement"));

        // The controller must keep the CSR's public key but take the subject from the signed-in
        // user, so CN=device becomes CN=alice; the extended key usage OID is client
        // authentication.
        using var key = RSA.Create(2048);
        var csr = new CertificateRequest("CN=device", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        using var certificate = X509Certificate2.CreateFromPem(_fetcher.SignVpnCertificate(token, csr));
        Assert.Equal("CN=alice", certificate.Subject);
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), certificate.PublicKey.ExportSubjectPublicKeyInfo());
        Assert.Equal("1.3.6.1.5.5.7.3.2", certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages[0].Value);
        // Only the host CA is trusted and revocation is not checked, so the chain builds only if
        // the host CA issued the certificate.
        using var chain = new X509Chain
        {
            ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { _host.Ca.Certificate } }
        };
        Assert.True(chain.Build(certificate));

        // No next CA exists until the flag is set; flipping it mid-test is enough for the next
        // call to return one.
        Assert.Null(_fetcher.GetNextCaCertificate(token));
        _host.Config.Controller.NextCa = true;
        Assert.NotEqual(_host.Ca.CaPem.GetSha256ThumbprintLower(), _fetcher.GetNextCaCertificate(token).GetSha256ThumbprintLower());

        Assert.Equal("ufw status", Assert.Single(_fetcher.DownloadScripts(token, ["fw.sh"])).Content);
        var log = Path.GetTempFileName();
        File.WriteAllText(log, "log lines");
        _fetcher.UploadLogs(token, log, "pkg1", "127.0.0.1");
        File.Delete(log);
        Assert.Equal("log lines", Encoding.UTF8.GetString(_host.Controller.UploadedLogs["pkg1"]));

        // After logout the same token is refused with 401 on refresh.
        _fetcher.Logout(token);
        Assert.Throws<HttpUnauthorizedException>(() => _fetcher.RefreshClaimsToken(token));
    }

    [Fact]
    public void OnBoardingWithOneTimeCodesThenOtpAndPasswordRemedies()
    {
        var provider = Provider("bob", "b-pw");
        // bob's first sign-in is refused with 412, and the on-boarding details travel in the error
        // body.
        var refused = Assert.Throws<HttpPreconditionFailedException>(() => _fetcher.GetClaimsToken(provider, Device, null, null));
        var onBoarding = refused.Body.ToObject<OnBoardingRestErrorContract>();
        Assert.True(onBoarding.OtpRequired);
        Assert.Equal("bob", onBoarding.Username);

        Assert.IsType<SecretOtp>(_fetcher.InitializeOnBoardingOtpSeed(provider, Device));
        // A wrong code is refused with 401; only the host's current code is accepted.
        Assert.Throws<HttpUnauthorizedException>(() => _fetcher.OnBoardWithOtp(provider, null, Device, "12345", null, 0));
        var onBoarded = _fetcher.OnBoardWithOtp(provider, null, Device, _host.Controller.CurrentOtp("bob"), null, 0);
        Assert.False(string.IsNullOrEmpty(onBoarded.OnBoardingCookie));
        // The on-boarding cookie goes in the last argument; without it the call is refused as
        // above.
        var token = _fetcher.GetClaimsToken(provider, Device, null, onBoarded.OnBoardingCookie).ClaimsToken;
        Assert.Equal("bob", token.UserName);

        // bob already has an OTP seed after on-boarding, so a second initialization yields NoSeed.
        Assert.IsType<NoSeed>(_fetcher.InitializeOtpSeed(token, provider.Id, "b-pw"));
        var remedy = new RemedyProperties("otp", provider.Id);
        var otp = new OtpRequestInformation(_host.Controller.CurrentOtp("bob"), remedy, 5);
        Assert.Equal("bob", _fetcher.GetOtpAuthenticationClaimsToken(token, otp).UserName);
        Assert.Equal("bob", _fetcher.GetEnterPasswordClaimsToken(token, new EnterPasswordInfo(remedy, "b-pw")).UserName);
        Assert.Throws<HttpUnauthorizedException>(() => _fetcher.GetEnterPasswordClaimsToken(token, new EnterPasswordInfo(remedy, "nope")));
    }

    [Fact]
    public void OtpSeedFallsBackToGetOnceAndRemembersIt()
    {
        // In this mode the controller refuses the POST, so the fetcher must retry with GET.
        _host.Config.Controller.LegacyOtpInitialize = true;
        var provider = Provider("alice", "a-pw");
        var token = _fetcher.GetClaimsToken(provider, Device, null, null).ClaimsToken;
        _recorder.Locations.Clear();

        Assert.IsType<SecretOtp>(_fetcher.InitializeOtpSeed(token, provider.Id, "a-pw"));
        Assert.IsType<SecretOtp>(_fetcher.InitializeOtpSeed(token, provider.Id, "a-pw"));
        var get = $"GET:/authentication/otp/initialize/?provider_id={provider.Id}";
        // One POST, then GET for both calls: after the first fallback the fetcher goes straight to
        // GET.
        Assert.Equal(["POST:/authentication/otp/initialize/", get, get], _recorder.Locations);
    }

    [Fact]
    public void BearerIsBase64OfTheTokenContractJson()
    {
        var token = _fetcher.GetClaimsToken(Provider("alice", "a-pw"), Device, null, null).ClaimsToken;
        // Signing in sends no authorization header.
        Assert.Null(_recorder.Headers[^1]);
        var device = new DeviceClaimsToken { DeviceId = "dev-1", OnDemandClaims = { ["fw.sh"] = "active" } };
        _fetcher.Authorize(token, device);

        var header = _recorder.Headers[^1]!.Authorization;
        Assert.StartsWith("Bearer ", header);
        // The header value after "Bearer " is base64 of a JSON object holding the claims token and
        // the untrusted device claims token.
        var bearer = JsonDocument.Parse(Convert.FromBase64String(header["Bearer ".Length..])).RootElement;
        Assert.Equal(token.Token, bearer.GetProperty("claimsToken").GetString());
        Assert.Equal(TokenParser.CreateDeviceClaimsToken(device), bearer.GetProperty("untrustedClaimsToken").GetString());
    }

    [Fact]
    public void UnknownProviderIsNullAndOldApiVersionOrWrongCaOrNoServerFail()
    {
        Assert.Null(_fetcher.GetProviderByName("nobody"));
        Assert.Null(_fetcher.GetProviderById(Guid.NewGuid()));

        // API version 17 is below the controller's minimum of 18, which it answers with 406; the
        // fetcher wraps that together with all three versions.
        using var old = new ControllerFetcher(new RestFetcher(_host.Controller.Url, _host.Ca.CaPem) { ApiVersion = "17" }, "127.0.0.1");
        var incompatible = Assert.Throws<ControllerApiVersionIncompatibleException>(() => old.GetCaCertificate());
        Assert.Equal(("17", "18", "20"), (incompatible.Info.ClientApiVersion, incompatible.Info.MinimumApiVersion, incompatible.Info.ControllerApiVersion));
        Assert.IsType<HttpNotAcceptableException>(incompatible.InnerException);

        using var otherCa = new ControllerFetcher(new RestFetcher(_host.Controller.Url, new PeerCa().CaPem), "127.0.0.1");
        // A CA that did not issue the controller's certificate must be reported as an invalid CA.
        Assert.True(Assert.Throws<CertificateInvalidException>(() => otherCa.GetCaCertificate()).InvalidCa);

        // Binding to port 0 picks a free port; stopping the listener leaves it closed, so the
        // connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        using var nobody = new ControllerFetcher(new RestFetcher(closed, _host.Ca.CaPem), "127.0.0.1");
        // ThrowsAny accepts subclasses, but IsType then requires exactly IOException.
        Assert.IsType<IOException>(Assert.ThrowsAny<IOException>(() => nobody.GetCaCertificate()));
    }

    [Fact]
    public void ScriptsAreDroppedWithoutAVerifiedDnsNamesJwtSignedByATrustedKey()
    {
        var provider = Provider("alice", "a-pw");
        // Both passes, with no verified name and with this client's address, must strip the
        // scripts.
        foreach (var names in new List<string>[] { [], ["127.0.0.1"] })
        {
            _host.Config.Controller.VerifiedDnsNames = names;
            var auth = _fetcher.GetClaimsToken(provider, Device, null, null);
            // The last recorded response is the contract as the controller sent it, before the
            // fetcher filters it.
            var sent = (AuthenticationResponseContract)_recorder.Responses[^1]!;
            Assert.Equal(names.Count, sent.VerifiedDnsNamesJwts.Count);
            Assert.Contains(sent.OnDemandClaims, claim => claim.Command == "runScript");
            Assert.Single(sent.DeviceScriptChecksums);
            Assert.DoesNotContain(auth.OnDemandClaims, claim => claim.Command == "runScript");
            Assert.Empty(auth.DeviceScriptChecksums);
        }

        var jwt = ((AuthenticationResponseContract)_recorder.Responses[^1]!).VerifiedDnsNamesJwts[0];
        var controllerKey = _host.Controller.TokenKey.ExportSubjectPublicKeyInfoPem();
        // The JWT itself is valid: it verifies with the controller's token key and names the
        // client address.
        Assert.Equal(["127.0.0.1"], TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, controllerKey).Names);
        using var otherKey = RSA.Create(2048);
        // Any other key fails verification, and a string that is not a JWT fails to parse.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, otherKey.ExportSubjectPublicKeyInfoPem()));
        Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>("no.jwt", controllerKey));
    }

    /// <summary>
    /// Each call builds a new provider from the controller's "local" contract, so credentials set
    /// on one never reach another.
    /// </summary>
    private CredentialsProvider Provider(string user, string password)
    {
        var provider = (CredentialsProvider)IdentityProvider.CreateDefaultProviderFromContract(_fetcher.GetProviderByName("local"));
        provider.UserName = user;
        provider.Password = password;
        return provider;
    }

    /// <summary>Passes every call on and keeps what went out and what came back.</summary>
    private sealed class Recorder(IRestFetcher inner) : IRestFetcher
    {
        /// <summary>
        /// One entry per Fetch in each list; Upload, Connect and Dispose are passed on without
        /// being recorded.
        /// </summary>
        public List<string> Locations { get; } = new();
        public List<AuthorizationHeader?> Headers { get; } = new();
        public List<object?> Responses { get; } = new();

        public void Connect() => inner.Connect();
        public void ResetConnection() => inner.ResetConnection();
        public void Upload(string uri, string filePath, AuthorizationHeader header) => inner.Upload(uri, filePath, header);
        public void Dispose() => inner.Dispose();

        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0) where TOut : new()
        {
            Locations.Add(location);
            Headers.Add(header);
            // If the inner call throws, Locations and Headers get an entry and Responses does not,
            // so indexes across the lists can drift.
            var response = inner.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            Responses.Add(response);
            return response;
        }
    }
}
