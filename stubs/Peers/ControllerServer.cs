using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peers;

/// <summary>
/// Stands in for the controller: its REST API over HTTPS on 127.0.0.1, answering from the
/// configuration; and for the external identity providers it names, whose sign-in page signs their
/// configured user in at once. It signs its JWTs (RS256) with its own key and client certificates with the
/// peers' CA, which the gateways trust.
/// </summary>
public sealed class ControllerServer : IDisposable
{
    private const string ApiVersionHeader = "Api-Version";

    private readonly PeersConfig _config;
    private readonly PeerCa _ca;
    private readonly Lazy<PeerCa> _nextCa = new(() => new PeerCa());
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte[]> _otpSecrets = new();
    private readonly ConcurrentDictionary<string, bool> _otpConfirmed = new();
    private readonly ConcurrentDictionary<string, (string Challenge, bool Registration)> _fido2Challenges = new();
    private readonly ConcurrentDictionary<string, byte[]> _fido2Keys = new();
    private readonly ConcurrentDictionary<string, bool> _signedOut = new();
    private readonly ConcurrentDictionary<string, bool> _licensed = new();
    private readonly ConcurrentDictionary<string, bool> _usedAssertions = new();

    public ControllerServer(PeersConfig config, PeerCa ca)
    {
        _config = config;
        _ca = ca;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, HostedLifetime>();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, config.ControllerPort, listen => listen.UseHttps(ca.IssueServerCertificate("controller")));
            if (config.Controller.ClientUpdateFile != null)
            {
                kestrel.Listen(IPAddress.Loopback, 0);
            }
        });
        _app = builder.Build();
        _app.Use(GuardAsync);
        Map();
        _app.StartAsync().GetAwaiter().GetResult();
        Url = new Uri(_app.Urls.First());
    }

    public Uri Url { get; }

    /// <summary>Signs claims, entitlement and on-boarding tokens.</summary>
    public RSA TokenKey { get; } = RSA.Create(2048);

    /// <summary>Uploaded log packages by id.</summary>
    public ConcurrentDictionary<string, byte[]> UploadedLogs { get; } = new();

    private PeerController C => _config.Controller;

    /// <summary>The code the user's authenticator app shows now.</summary>
    public string CurrentOtp(string userName) => Totp(_otpSecrets[userName], DateTimeOffset.UtcNow);

    /// <summary>The payload of a token of that type signed with <see cref="TokenKey"/> and not expired; otherwise null.</summary>
    public JsonElement? VerifyToken(string? jwt, string type)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        var payload = Json(() => FromBase64Url(parts[1]));
        try
        {
            if (!TokenKey.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), FromBase64Url(parts[2]),
                                     HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }
        }
        catch (FormatException)
        {
            return null;
        }

        return Text(payload, "typ") == type && payload!.Value.TryGetProperty("exp", out var exp) &&
               exp.GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        TokenKey.Dispose();
    }

    private void Map()
    {
        _app.MapGet("/discovery", (string? providerName, HttpContext context) => new
        {
            apiVersion = C.ApiVersion,
            version = C.Version,
            identityProvider = Provider(p => providerName == null || p.Name == providerName),
            clientConnections = new[] { $"{context.Request.Scheme}://{context.Request.Host}" }
        });
        _app.MapGet("/time", () => new { dateTime = DateTime.UtcNow });
        _app.MapGet("/identity-providers/{name}", (string name) => Provider(p => p.Name == name));
        _app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) => Provider(p => p.Id == id));
        _app.MapGet("/identity-providers/{name}/sign-in", (string name, string redirect_uri, string? state) => ExternalSignIn(name, redirect_uri, state));
        _app.MapGet("/certificate-authority/ca/", () => new { certificate = _ca.CaPem });
        _app.MapGet("/certificate-authority/ca/next", (HttpContext context) =>
        {
            Bearer(context);
            return new { certificate = C.NextCa ? _nextCa.Value.CaPem : null };
        });
        _app.MapPost("/certificate-authority/csr/client/", (CsrRequest body, HttpContext context) =>
            new { certificate = SignCsr(Bearer(context).User, body.PublicKey) });

        _app.MapPost("/authentication/", (LoginRequest body) =>
        {
            var user = CheckLogin(body);
            if (user.Mfa && Text(VerifyToken(body.OnBoardingCookie, "onboarding"), "sub") != user.Name)
            {
                throw new Reject(412, new
                {
                    otpRequired = true,
                    otpMessage = user.MfaType == "Totp" ? "Enter the code your authenticator app shows." : "Confirm the sign-in.",
                    username = user.Name,
                    message = "This device is not on-boarded yet."
                });
            }

            return Authentication(user, body.OnBoardingCookie, body.Device?.DeviceId);
        });
        _app.MapPost("/authentication/on-boarding/otp/initialize/", (LoginRequest body) => Seed(CheckLogin(body)));
        _app.MapPost("/authentication/on-boarding/otp/", (LoginRequest body, HttpContext context) =>
        {
            var user = CheckLogin(body);
            CheckOtp(user, body.Otp?.Otp, context.Request.Host.Host);
            var cookie = Sign(new { typ = "onboarding", sub = user.Name, exp = Expiry(C.OnBoardingSeconds) });
            return Authentication(user, cookie, body.Device?.DeviceId);
        });
        _app.MapPost("/authentication/otp/initialize/", (OtpInitializeRequest body, HttpContext context) =>
        {
            if (C.LegacyOtpInitialize)
            {
                throw Fail(405, "OTP seed initialization takes GET here.");
            }

            var user = Bearer(context).User;
            Provider(p => p.Id.ToString() == body.ProviderId);
            return body.UserPassword == user.Password ? Seed(user) : throw Fail(401, "The password is wrong.", "InvalidCredentials");
        });
        _app.MapGet("/authentication/otp/initialize/", (HttpContext context) =>
        {
            var user = Bearer(context).User;
            Provider(p => context.Request.Query["provider_id"] == p.Id.ToString());
            return Seed(user);
        });
        _app.MapPost("/authentication/otp/", (OtpRequest body, HttpContext context) =>
        {
            var (user, _, _, acr) = Bearer(context);
            CheckOtp(user, body.Otp, context.Request.Host.Host);
            return Authentication(user, null, null, $"{acr} {body.ClaimSuffix}".Trim());
        });
        _app.MapPost("/authentication/enter-password", (EnterPasswordRequest body, HttpContext context) =>
        {
            var (user, _, _, acr) = Bearer(context);
            var provider = C.IdentityProviders.Find(p => p.Id.ToString() == body.ProviderId)?.Name;
            var proven = body.Password != null ? body.Password == user.Password
                : body.SignedData != null ? CheckSignedData(body.SignedData, provider) == user
                : CheckAssertion(body.SamlResponse ?? body.IdToken, body.SamlResponse != null ? "saml" : "id", provider) == user;
            return proven ? Authentication(user, null, null, $"{acr} {body.ClaimSuffix}".Trim()) : throw Fail(401, "The answer does not prove the signed-in user.", "InvalidCredentials");
        });
        _app.MapGet("/authentication/refresh-token", (HttpContext context) => Authentication(Bearer(context).User, null, null));
        _app.MapPost("/authentication/logout/", (HttpContext context) =>
        {
            _signedOut[Bearer(context).Jti] = true;
            return Results.NoContent();
        });

        _app.MapGet("/authorization/", (HttpContext context) => Authorization(Bearer(context)));
        _app.MapGet("/client-update/{name}", (string name) =>
            name == Path.GetFileName(C.ClientUpdateFile) ? Results.File(Path.GetFullPath(C.ClientUpdateFile!)) : Results.NotFound());
        _app.MapGet("/device-scripts/download", (HttpContext context) =>
        {
            Bearer(context);
            return new
            {
                data = context.Request.Query["name"]
                              .Select(name => C.DeviceScripts.Find(s => s.Name == name) ?? throw Fail(404, $"No device script '{name}'."))
                              .Select(script => new { name = script.Name, content = script.Content }).ToList()
            };
        });
        _app.MapPost("/logs/{id}", async (string id, HttpContext context) =>
        {
            Bearer(context);
            if (context.Request.Query["hostname"] != context.Request.Host.Host)
            {
                throw Fail(400, "The hostname is not this controller's.");
            }

            using var content = new MemoryStream();
            await context.Request.Body.CopyToAsync(content);
            UploadedLogs[id] = content.ToArray();
            return Results.NoContent();
        });
    }

    /// <summary>Refuses API versions below the minimum (406) and writes every refusal as JSON.</summary>
    private async Task GuardAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            if (!context.Request.IsHttps && !context.Request.Path.StartsWithSegments("/client-update"))
            {
                throw Fail(404, "Only the client update is served over HTTP.");
            }

            var asked = context.Request.Headers[ApiVersionHeader].ToString();
            if (asked != "" && Numeric(asked) < Numeric(C.MinimumApiVersion))
            {
                throw new Reject(406, new
                {
                    message = $"API version {asked} is below this controller's minimum {C.MinimumApiVersion}.",
                    clientApiVersion = asked,
                    minimumApiVersion = C.MinimumApiVersion,
                    controllerApiVersion = C.ApiVersion
                });
            }

            await next(context);
        }
        catch (Reject reject)
        {
            context.Response.StatusCode = reject.Status;
            await context.Response.WriteAsJsonAsync(reject.Body);
        }
    }

    private object Provider(Func<PeerIdentityProvider, bool> match) =>
        C.IdentityProviders.FirstOrDefault(match) is { } p
            ? new { id = p.Id, name = p.Name, type = p.Type, authenticationUrl = p.User == null ? null : new Uri(Url, $"/identity-providers/{p.Name}/sign-in") }
            : throw Fail(404, "No such identity provider.");

    /// <summary>The external provider's sign-in page: it signs its configured user in at once and redirects to the callback.</summary>
    private IResult ExternalSignIn(string name, string callback, string? state)
    {
        var provider = C.IdentityProviders.Find(p => p.Name == name && p.User != null) ?? throw Fail(404, "No such external identity provider.");
        var user = _config.Users.Find(u => u.Name == provider.User) ?? throw Fail(404, $"User '{provider.User}' is unknown.");
        var answer = provider.Type == "Oidc"
            ? $"id_token={Assertion("id", user, provider, 300)}&refresh_token={Assertion("refresh", user, provider, 30 * 86400)}"
            : $"SAMLResponse={Assertion("saml", user, provider, 300)}";
        return Results.Redirect($"{callback}{(callback.Contains('?') ? '&' : '?')}{answer}&state={Uri.EscapeDataString(state ?? "")}");
    }

    private string Assertion(string type, PeerUser user, PeerIdentityProvider provider, int seconds) =>
        Sign(new { typ = type, sub = user.Name, aud = provider.Name, jti = Guid.NewGuid().ToString("N"), exp = Expiry(seconds) });

    /// <summary>The user an assertion of that type names; assertions and ID tokens count once, refresh tokens until they expire.</summary>
    private PeerUser CheckAssertion(string? token, string type, string? provider)
    {
        var assertion = VerifyToken(token, type);
        if (assertion == null || provider != null && Text(assertion, "aud") != provider ||
            type != "refresh" && !_usedAssertions.TryAdd(Text(assertion, "jti")!, true))
        {
            throw Fail(401, "The identity provider's answer is invalid, expired or used.", "InvalidAssertion");
        }

        return _config.Users.Find(u => u.Name == Text(assertion, "sub")) ?? throw Fail(401, "The user is unknown.", "UnknownUser");
    }

    /// <summary>
    /// The user of the certificate in the compact JWS's x5c header, issued by the peers' CA, whose
    /// key signed the JWS within the last five minutes for this provider.
    /// </summary>
    private PeerUser CheckSignedData(string? signedData, string? provider)
    {
        var parts = signedData?.Split('.');
        var header = parts is { Length: 3 } ? Json(() => FromBase64Url(parts[0])) : null;
        var payload = parts is { Length: 3 } ? Json(() => FromBase64Url(parts[1])) : null;
        if (header is not { ValueKind: JsonValueKind.Object } h || !h.TryGetProperty("x5c", out var x5c) || x5c.ValueKind != JsonValueKind.Array ||
            payload is not { ValueKind: JsonValueKind.Object } p || !p.TryGetProperty("iat", out var iat) || !iat.TryGetInt64(out var issued))
        {
            throw Fail(401, "The signed data is not a JWS with a certificate.", "InvalidSignature");
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x5c[0].GetString()!));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(_ca.Certificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var key = certificate.GetRSAPublicKey();
            if (!chain.Build(certificate) || key == null || provider != null && Text(p, "aud") != provider ||
                Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - issued) > 300 ||
                !key.VerifyData(Encoding.ASCII.GetBytes($"{parts![0]}.{parts[1]}"), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw Fail(401, "The certificate is not trusted or the signature does not match it.", "InvalidSignature");
            }

            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return _config.Users.Find(u => u.Name == name) ?? throw Fail(401, $"User '{name}' is unknown.", "UnknownUser");
        }
        catch (Exception e) when (e is CryptographicException or FormatException or IndexOutOfRangeException or InvalidOperationException)
        {
            throw Fail(401, $"The signed data is not valid: {e.Message}", "InvalidSignature");
        }
    }

    /// <summary>The user a sign-in proves, as its identity provider's type asks.</summary>
    private PeerUser CheckLogin(LoginRequest login)
    {
        var provider = C.IdentityProviders.Find(p => p.Name == login.ProviderName) ??
                       throw Fail(401, $"Identity provider '{login.ProviderName}' is unknown.", "UnknownProvider");
        return provider.Type switch
        {
            "Saml" => CheckAssertion(login.SamlResponse, "saml", provider.Name),
            "Oidc" => login.IdToken != null ? CheckAssertion(login.IdToken, "id", provider.Name) : CheckAssertion(login.RefreshToken, "refresh", provider.Name),
            "Certificate" => CheckSignedData(login.SignedData, provider.Name),
            _ => CheckPassword(login)
        };
    }

    private PeerUser CheckPassword(LoginRequest login)
    {
        var user = _config.Users.Find(u => u.Name == login.Username) ?? throw Fail(401, $"User '{login.Username}' is unknown.", "UnknownUser");
        return user.Password == login.Password ? user : throw Fail(401, "The password is wrong.", "InvalidCredentials");
    }

    /// <summary>The user of the bearer's claims token, the token's id, the untrusted device claims if any, and the token's remedy claims.</summary>
    private (PeerUser User, string Jti, JsonElement? Device, string? Acr) Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var bearer = header.StartsWith("Bearer ") ? Json(() => Convert.FromBase64String(header[7..])) : null;
        var claims = VerifyToken(Text(bearer, "claimsToken"), "claims") ?? throw Fail(401, "The claims token is missing, invalid or expired.", "InvalidToken");
        var jti = Text(claims, "jti")!;
        if (_signedOut.ContainsKey(jti))
        {
            throw Fail(401, "The claims token was signed out.", "InvalidToken");
        }

        var user = _config.Users.Find(u => u.Name == Text(claims, "sub")) ?? throw Fail(401, "The user is no longer known.", "UnknownUser");
        var untrusted = Text(bearer, "untrustedClaimsToken");
        var device = untrusted == null ? null : Json(() => FromBase64Url(untrusted.Split('.')[1]));
        return untrusted != null && device == null ? throw Fail(400, "The untrusted claims token is not a JWT.") : (user, jti, device, Text(claims, "acr"));
    }

    private object Authentication(PeerUser user, string? onBoardingCookie, string? deviceId, string? claimSuffix = null) => new
    {
        claimsToken = Sign(new
        {
            typ = "claims", sub = user.Name, jti = Guid.NewGuid().ToString("N"), dev = deviceId, acr = claimSuffix,
            exp = Expiry(C.ClaimsTokenSeconds)
        }),
        onDemandClaims = C.DeviceScripts.Select(s => new { name = s.Name, command = "runScript", args = new[] { s.Name } }),
        deviceScriptChecksums = C.DeviceScripts.Select(s => new { name = s.Name, checksum = Sha256(s.Content) }),
        // Signed with the stand-in's own key: it does not hold the key that clients trust for these.
        verifiedDnsNamesJwts = C.VerifiedDnsNames.Count == 0
            ? Array.Empty<string>()
            : new[] { Sign(new { expiration = DateTime.UtcNow.AddDays(1), names = C.VerifiedDnsNames, hashes = C.VerifiedDnsNames.Select(Sha256) }) },
        onBoardingCookie,
        dnsServers = C.DnsServers,
        dnsSearchDomains = C.DnsSearchDomains,
        inactivityTimeoutMinutes = C.InactivityTimeoutMinutes,
        networkInactivityTimeoutEnabled = C.NetworkInactivityTimeoutEnabled,
        passwordWarning = user.PasswordExpires is { } expires ? new { message = $"Your password expires on {expires:yyyy-MM-dd}.", expires } : null
    };

    private object Authorization((PeerUser User, string Jti, JsonElement? Device, string? Acr) bearer)
    {
        var user = bearer.User;
        if (C.UserLicenses > 0 && !_licensed.ContainsKey(user.Name) && _licensed.Count >= C.UserLicenses)
        {
            throw Fail(402, "All user licences are in use.");
        }

        _licensed[user.Name] = true;
        return new
        {
            entitlementTokens = _config.Sites.Where(site => user.Sites.Contains(site.Name)).Select(site => Sign(new
            {
                typ = "entitlement", sub = user.Name, dev = Text(bearer.Device, "deviceId"), exp = Expiry(C.EntitlementTokenSeconds),
                siteInfo = new
                {
                    name = site.Name, description = site.Description, apiVersion = C.ApiVersion,
                    ip4 = ClientAddress(site, user, 4), ip6 = ClientAddress(site, user, 16),
                    gateways = site.Gateways.Select(g => new { name = g.Name, host = "127.0.0.1", port = g.Port, weight = g.Weight })
                },
                siteEntitlements = new { entitlements = site.Entitlements }
            })).ToList(),
            messageOfTheDay = C.MessageOfTheDay,
            helpUrl = C.HelpUrl,
            clientUpdateUrl = C.ClientUpdateFile == null ? null : $"{_app.Urls.Last()}/client-update/{Path.GetFileName(C.ClientUpdateFile)}",
            forceClientUpdate = C.ForceClientUpdate,
            profileSettings = C.ProfileSettings,
            trustedNetworkCheckDnsSuffix = C.TrustedNetworkCheckDnsSuffix
        };
    }

    /// <summary>The user's address in the site's client network of that many bytes: its host numbered by the user's place among the users.</summary>
    private string? ClientAddress(PeerSite site, PeerUser user, int bytes) => site.ClientNetworks
        .Select(n => IPNetwork.Parse(n).BaseAddress.GetAddressBytes()).Where(a => a.Length == bytes)
        .Select(a => { a[^1] += (byte)(_config.Users.IndexOf(user) + 1); return new IPAddress(a).ToString(); }).FirstOrDefault();

    /// <summary>A client certificate (clientAuth) for the CSR's key, naming the signed-in user.</summary>
    private string SignCsr(PeerUser user, string csrPem)
    {
        CertificateRequest asked;
        try
        {
            asked = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            throw Fail(400, $"The certificate signing request is not valid: {e.Message}");
        }

        var request = new CertificateRequest(new X500DistinguishedName($"CN={user.Name}"), asked.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = request.Create(_ca.Certificate, DateTimeOffset.UtcNow.AddMinutes(-5),
                                               DateTimeOffset.UtcNow.AddMinutes(C.VpnCertificateMinutes), RandomNumberGenerator.GetBytes(16));
        return certificate.ExportCertificatePem();
    }

    /// <summary>
    /// A push, a FIDO2 challenge (registering a key while none is), or a new TOTP secret until the
    /// user has confirmed one with a code.
    /// </summary>
    private object Seed(PeerUser user)
    {
        if (user.MfaType == "Push")
        {
            return new { type = "Push", sendPassword = false, timeout = C.PushTimeoutSeconds };
        }

        if (user.MfaType == "Fido2")
        {
            var challenge = Base64Url(RandomNumberGenerator.GetBytes(32));
            var registration = !_fido2Keys.ContainsKey(user.Name);
            _fido2Challenges[user.Name] = (challenge, registration);
            return new { type = "Fido2", challenge, isRegistrationFlow = registration };
        }

        if (_otpConfirmed.ContainsKey(user.Name))
        {
            return new { type = "None", inputType = "Numeric" };
        }

        var secret = Base32(_otpSecrets[user.Name] = RandomNumberGenerator.GetBytes(20));
        return new { type = "Secret", secret, otpAuthUrl = $"otpauth://totp/Peers:{user.Name}?secret={secret}&issuer=Peers", inputType = "Numeric" };
    }

    private void CheckOtp(PeerUser user, string? otp, string rpId)
    {
        if (user.MfaType == "Push")
        {
            Console.WriteLine($"controller: push to {user.Name}'s phone {(user.ApprovesPush ? "approved" : "denied")}");
            if (!user.ApprovesPush)
            {
                throw Fail(401, "The sign-in was denied on the phone.", "PushDenied");
            }

            return;
        }

        if (user.MfaType == "Fido2")
        {
            CheckFido2(user, otp, rpId);
            return;
        }

        if (!_otpSecrets.TryGetValue(user.Name, out var secret))
        {
            throw Fail(401, "No one-time code is set up for this user.", "NoOtpSeed");
        }

        var now = DateTimeOffset.UtcNow;
        if (new[] { -30, 0, 30 }.All(shift => Totp(secret, now.AddSeconds(shift)) != otp))
        {
            throw Fail(401, "The one-time code is wrong.", "InvalidOtp");
        }

        _otpConfirmed[user.Name] = true;
    }

    /// <summary>
    /// The security key's answer to the pending challenge: its signature over the relying party and
    /// the challenge, by the registered key or, in the registration flow, by the key it registers.
    /// </summary>
    private void CheckFido2(PeerUser user, string? otp, string rpId)
    {
        var answer = Json(() => Encoding.UTF8.GetBytes(otp ?? ""));
        if (!_fido2Challenges.TryRemove(user.Name, out var pending) || answer == null)
        {
            throw Fail(401, "No FIDO2 challenge is pending for this answer.", "InvalidOtp");
        }

        var offered = Text(answer, "publicKey");
        try
        {
            var publicKey = pending.Registration && offered != null ? Convert.FromBase64String(offered)
                : !pending.Registration && offered == null ? _fido2Keys[user.Name]
                : throw Fail(401, "The security key answered the wrong flow.", "InvalidOtp");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes($"{rpId} {pending.Challenge}"), Convert.FromBase64String(Text(answer, "signature") ?? ""), HashAlgorithmName.SHA256))
            {
                throw Fail(401, "The security key's signature does not match.", "InvalidOtp");
            }

            _fido2Keys[user.Name] = publicKey;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            throw Fail(401, $"The security key's answer is not valid: {e.Message}", "InvalidOtp");
        }
    }

    /// <summary>RFC 6238: HMAC-SHA1, 30-second steps, 6 digits.</summary>
    private static string Totp(byte[] secret, DateTimeOffset time)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(secret, counter);
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0f)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    private static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var text = new StringBuilder();
        for (var bit = 0; bit < data.Length * 8; bit += 5)
        {
            var chunk = 0;
            for (var i = bit; i < bit + 5; i++)
            {
                chunk = chunk << 1 | (i < data.Length * 8 ? data[i / 8] >> (7 - i % 8) & 1 : 0);
            }

            text.Append(alphabet[chunk]);
        }

        return text.ToString();
    }

    private string Sign(object payload)
    {
        var signed = $"{Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }))}." +
                     Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, JsonSerializerOptions.Web));
        return $"{signed}.{Base64Url(TokenKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";
    }

    private static long Expiry(int seconds) => DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();

    private static Version Numeric(string version) =>
        Version.TryParse(version.Contains('.') ? version : version + ".0", out var parsed) ? parsed : new Version();

    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    private static JsonElement? Json(Func<byte[]> bytes)
    {
        try
        {
            return JsonDocument.Parse(bytes()).RootElement;
        }
        catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement? json, string name) =>
        json is { ValueKind: JsonValueKind.Object } element && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static Reject Fail(int status, string message, string? reason = null) => new(status, new { message, reason });

    private sealed class Reject(int status, object body) : Exception
    {
        public int Status { get; } = status;
        public object Body { get; } = body;
    }

    /// <summary>Leaves Ctrl+C and SIGTERM to the program that hosts the peers.</summary>
    private sealed class HostedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private record LoginRequest(string? ProviderName, string? Username, string? Password, DeviceRequest? Device, string? OnBoardingCookie, OtpAnswer? Otp,
        string? SamlResponse, string? IdToken, string? RefreshToken, string? SignedData);

    private record DeviceRequest(string? DeviceId);

    private record OtpAnswer(string? Otp, string? State);

    private record OtpInitializeRequest(string? UserPassword, string? ProviderId);

    private record OtpRequest(string? ClaimSuffix, string? Otp);

    private record EnterPasswordRequest(string? ClaimSuffix, string? Password, string? SamlResponse, string? IdToken, string? SignedData, string? ProviderId);

    private record CsrRequest(string PublicKey);
}
