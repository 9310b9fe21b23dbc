using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's JWTs. Claims and entitlement tokens are only read here: the controller and
/// the gateways check their signatures, as only they need to trust them.
/// </summary>
public static class TokenParser
{
    private record JwtHeader(string? Alg);

    /// <exception cref="CryptographicException">The token is not RS256-signed by that key.</exception>
    /// <exception cref="FormatException">The token is not a JWT with such a payload.</exception>
    public static T ParseJwt<T>(string jwt, string pemPublicKey)
    {
        var parts = Split(jwt);
        if (Decode<JwtHeader>(parts[0]).Alg != "RS256")
        {
            throw new CryptographicException("The JWT is not signed with RS256");
        }

        using var key = RSA.Create();
        key.ImportFromPem(pemPublicKey);
        if (!key.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), FromBase64Url(parts[2]),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT's signature does not match the key");
        }

        return Decode<T>(parts[1]);
    }

    public static ClaimsToken ParseClaimsToken(string token)
    {
        var claimsToken = Decode<ClaimsToken>(Split(token)[1]);
        claimsToken.Token = token;
        return claimsToken;
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response) =>
        new()
        {
            Tokens = response.EntitlementTokens.Select(token =>
            {
                var entitlementToken = Decode<EntitlementToken>(Split(token)[1]);
                entitlementToken.Token = token;
                return entitlementToken;
            }).ToList(),
            MessageOfTheDay = response.MessageOfTheDay,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix
        };

    /// <summary>An unsigned JWT (alg "none"): the device vouches for these claims itself.</summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken token) =>
        $"{ToBase64Url(new { alg = "none", typ = "JWT" }.ToJson())}.{ToBase64Url(token.ToJson())}.";

    /// <summary>A JWS (RS256) whose header carries the certificate (x5c) of the key that signs it.</summary>
    public static string CreateSignedJwt(object payload, X509Certificate2 certificate, RSA key)
    {
        var signed = $"{ToBase64Url(new { alg = "RS256", x5c = new[] { Convert.ToBase64String(certificate.RawData) } }.ToJson())}.{ToBase64Url(payload.ToJson())}";
        var signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{signed}.{Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
    }

    private static string[] Split(string jwt)
    {
        var parts = jwt.Split('.');
        return parts.Length == 3 ? parts : throw new FormatException("A JWT has three parts separated by dots.");
    }

    private static T Decode<T>(string part) => Encoding.UTF8.GetString(FromBase64Url(part)).ToObject<T>();

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    private static string ToBase64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
