/*
 * Wraps a REST fetcher to call a controller's HTTP API, building each request path with a verb
 * prefix such as "POST:" or "GET:" and turning responses into client data types. Most calls go
 * through Request, which turns an HTTP not-acceptable reply into an API-version-incompatible
 * exception. Authenticated calls carry a Bearer header made from the claims token and, for
 * authorization, the device claims token, serialized to JSON and base64-encoded. Authentication
 * replies are filtered: device scripts and "runScript" claims are dropped unless a signed
 * DNS-names JWT names this controller's hostname or its SHA-256 hash. One mutable flag remembers
 * that the controller refused POST for OTP seed setup, so later calls on the same instance go
 * straight to GET.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.Communication.Rest.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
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
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller {
    public class ControllerFetcher : IControllerFetcher, IDisposable {
        // Authentication (initial login)
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The {0} slot is filled with the provider GUID in OldInitializeOtpSeed. The POST variant
        /// below carries the provider in the request body instead.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";

        // VPN Sessions Timeout Extension
        private const string UriEnterPassword = "/authentication/enter-password";

        // Signing certs
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";

        // Providers
        private const string UriProviderNames = "/identity-providers/";
        /// <summary>
        /// The escaped GUID is appended directly after this path in GetProviderById, just as the
        /// escaped name is appended to UriProviderNames.
        /// </summary>
        private const string UriProviderNamesId = "/identity-providers/by-id/";

        // On-Demand
        private const string UriDeviceScriptsDownload = "/device-scripts/download";

        // Upload
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";

        // Logout
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// Owned by this instance: Dispose releases it, and Connect and ResetConnection simply
        /// forward to it.
        /// </summary>
        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Used only to check Verified DNS Names JWTs. It is compared as-is with the JWT names and,
        /// as a SHA-256 hash, with the JWT hashes.
        /// </summary>
        private readonly string _hostname;
        /// <summary>
        /// Set to true the first time the controller answers the POST OTP initialization with
        /// not-allowed. It is never reset here, so every later InitializeOtpSeed call on this
        /// instance uses the GET form.
        /// </summary>
        private bool _oldController;

        /// <summary>
        /// The hostname must be the controller's own name, because script acceptance depends on
        /// finding it in the verified DNS JWTs.
        /// </summary>
        public ControllerFetcher(IRestFetcher fetcher, string hostname) {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect() {
            _fetcher.Connect();
        }

        public void Dispose() {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// The claims token must not be null, because its Token is read unconditionally. When a
        /// device claims token is given, it travels in the same header as UntrustedClaimsToken next
        /// to the claims token. Only the header length is logged, never its content.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken,
                                                                     DeviceClaimsToken deviceClaimsToken = null) {
            AuthTokenContract authorizationBearer;
            if (deviceClaimsToken != null) {
                authorizationBearer = new AuthTokenContract() {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            } else {
                authorizationBearer = new AuthTokenContract() { ClaimsToken = claimsToken.Token };
            }

            var authorizationHeader = new AuthorizationHeader {
                Authorization = CreateAuthorizationBearer(authorizationBearer)
            };
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
            return authorizationHeader;
        }

        /// <summary>
        /// The header value is "Bearer " plus base64 of the UTF-8 JSON of the whole contract, not a
        /// raw token. The receiving side therefore has to base64-decode and JSON-parse it to
        /// recover the tokens.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract) {
            var json = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return $"Bearer {Convert.ToBase64String(json)}";
        }

        /// <summary>
        /// The location must already carry the verb prefix, e.g. "GET:/authorization/". Only
        /// HttpNotAcceptableException is translated: its body is parsed into an error contract and
        /// attached to the new exception. Every other exception propagates unchanged, which callers
        /// such as InitializeOtpSeed and GetProviderByName rely on to catch specific HTTP errors.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null,
                                        int extraTimeout = 0)
        where TOut : new() {
            try {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            } catch (HttpNotAcceptableException e) {
                var info = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, info);
            }
        }

        public void ResetConnection() {
            _fetcher.ResetConnection();
        }

        /// <summary>
        ///     Attempts to parse a Verified DNS Names JWT from the production key and then, if
        ///     that fails, from the test key.
        /// </summary>
        /// <param name="jwt">DNS names' JWT</param>
        /// <returns>Tuple containing (parsed DNS names, whether the test key was used for verification)</returns>
        private static (VerifiedDnsNamesContract, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt) {
            // The outer handler catches a FormatException from either key attempt. A malformed JWT
            // is therefore ignored rather than retried with the other key.
            try {
                try {
                    // The first key is tried first, and a success is tagged false, meaning not
                    // verified by the test key.
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt,
                                                                           "-----BEGIN PUBLIC KEY-----\n" +
                                                                           "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                                                                           "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                                                                           "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                                                                           "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                                                                           "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                                                                           "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                                                                           "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                                                                           "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                                                                           "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                                                                           "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                                                                           "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                                                                           "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                                                                           "-----END PUBLIC KEY-----"), false);
                } catch (CryptographicException e) {
                    // Only a signature or crypto failure falls through to the second key. A
                    // success here is tagged true so the caller can apply the shorter validity
                    // limit.
                    try {
                        Log.Warn(
                            $"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test key.");
                        return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt,
                                                                               "-----BEGIN PUBLIC KEY-----\n" +
                                                                               "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                                                                               "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                                                                               "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                                                                               "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                                                                               "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                                                                               "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                                                                               "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                                                                               "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                                                                               "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                                                                               "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                                                                               "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                                                                               "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                                                                               "-----END PUBLIC KEY-----"), true);
                    } catch (CryptographicException) {
                        // Both keys failed, so control falls through to the final (null, false)
                        // result.
                        Log.Warn(
                            $"Failed to verify Verified DNS Names JWT with the test key as well. {e.Message}. Ignoring it.");
                    }
                }
            } catch (FormatException e) {
                Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
            }

            // A null contract tells the caller to skip this JWT instead of failing the whole
            // check.
            return (null, false);
        }

        /// <summary>
        ///     Checks whether a list of Verified DNS Names JWTs contains at least one JWT that is valid and that contains the
        ///     Controller's
        ///     hostname. Invalid JWTs are ignored. Furthermore, JWTs signed with the test key and that are valid for more than
        ///     7 days are ignored.
        /// </summary>
        /// <param name="verifiedDnsNamesJwts">List of Verified DNS Names JWTs</param>
        /// <returns>True if at least one of the JWTs is valid and contains the Controller's hostname</returns>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts) {
            // The hash is computed once, outside the loop. Its text form must match the form used
            // in the JWT Hashes list for the comparison below to succeed.
            var controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug(
                $"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerHostnameHash}");
            // JWTs are checked in order and the first acceptable match returns true. An empty list
            // or a list where every JWT is rejected returns false.
            foreach (var jwt in verifiedDnsNamesJwts) {
                var (parsedJwt, test) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
                if (parsedJwt == null) {
                    continue;
                }

                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {parsedJwt.Expiration}, " +
                          $"Names: {parsedJwt.Names.ToArrayString()}, Hashes: {parsedJwt.Hashes.ToArrayString()}");
                // Expiration is compared with UtcNow, so a JWT whose expiration has already passed
                // is skipped and the next one is checked.
                if (parsedJwt.Expiration < DateTime.UtcNow) {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // Make sure that someone hasn't stolen a JWT signed with the test key for more than one week
                // and yet still use it to validate Device Claims Scripts
                if (test && (parsedJwt.Expiration - DateTime.UtcNow).TotalDays > 7) {
                    Log.Warn(
                        "Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // Default string equality is used, so the name must match the stored hostname
                // exactly.
                if (parsedJwt.Names.Contains(_hostname)) {
                    return true;
                }

                // A hash match lets a JWT vouch for the hostname without listing it in clear text.
                if (parsedJwt.Hashes.Contains(controllerHostnameHash)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Requests the controller for an authentication response with new claim token and OnDemand claims token
        /// </summary>
        /// <param name="authenticationContract">Controller's contract to login with</param>
        /// <param name="authorizationHeader">Authorization Header</param>
        /// <param name="location">URI to perform the request</param>
        /// <param name="extraTimeout">Extra timeout for the request</param>
        /// <typeparam name="TContract">Type of authentication contract</typeparam>
        /// <returns>Declared devices retrieved from Controller in the DeviceClaimsToken</returns>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract,
                                                                            AuthorizationHeader authorizationHeader,
                                                                            string location, int extraTimeout = 0) {
            // Every authentication-style call in this class is a POST to the given path, with the
            // optional header and extra timeout passed through.
            var response =
                Request<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract,
                                                                   authorizationHeader, extraTimeout);
            var token = TokenParser.ParseClaimsToken(response.ClaimsToken);
            var onDemandClaims = response.OnDemandClaims;
            var deviceScriptChecksums = response.DeviceScriptChecksums;

            // The DNS-name check runs only when script checksums were received. With no checksums,
            // the JWT list is not examined and onDemandClaims pass through unchanged.
            if (deviceScriptChecksums.Count > 0) {
                // A reply with scripts but no JWTs at all is handled like a failed check, with the
                // same filtering.
                if (response.VerifiedDnsNamesJwts.Count == 0) {
                    // Old controllers don't send the Verified DNS Names JWT

                    Log.Warn(
                        "Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Both the "runScript" claims and the checksum list are removed, so no script
                    // information reaches AuthenticationData. Other on-demand claims are kept.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                } else if (
                    !IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts)) {
                    Log.Warn(
                        "Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            // Every other response field is copied as received. Only the claims token is parsed,
            // and only the script-related fields are changed.
            return new AuthenticationData(token, onDemandClaims, deviceScriptChecksums, response.OnBoardingCookie,
                                          response.DnsServers, response.DnsSearchDomains,
                                          response.BlockLocalDnsRequests,
                                          response.EnforceWindowsNetworkProfileAsDomain, response.PasswordWarning,
                                          response.InactivityTimeoutMinutes,
                                          response.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// The password is sent only on the POST path. The GET fallback sends just the provider id
        /// in the query.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) {
            if (_oldController) {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);

            try {
                // The provider GUID is sent as a string in the body together with the user
                // password.
                var response = Request<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}",
                                                                                  new
                                                                                      OtpInitializeRequestContract() {
                                                                                          UserPassword = password,
                                                                                          ProviderId = providerId.ToString(),
                                                                                      }, header);
                return response.ToSeed();
            } catch (HttpNotAllowedException) {
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// Example: provider id 3f2b…-… in the default GUID format gives
        /// "GET:/authentication/otp/initialize/?provider_id=3f2b…-…". No body is sent.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId) {
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);

            var response =
                Request<OtpInitializationResponseContract, object>(
                    $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", default, header);
            return response.ToSeed();
        }

        /// <summary>
        /// The claims token is optional: with null, no Authorization header is sent, which suits a
        /// first login. The on-boarding cookie always overwrites the contract's cookie, even when
        /// it is null.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo,
                                                 ClaimsToken claimsToken, string onBoardingCookie) {
            Log.Debug($"Credentials '{provider}'");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader header = null;
            if (claimsToken != null) {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authenticationContract, header, UriAuthentication);
        }

        /// <summary>
        /// This is a GET with no body, and only ClaimsToken is read from the reply. Unlike full
        /// authentication, no script filtering applies, and the other response fields are
        /// discarded.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) {
            Log.Debug("Refreshing ClaimsToken");
            var header = CreateAuthorizationHeader(claimsToken);

            var response = Request<AuthenticationResponseContract, AuthTokenContract>(
                                                                                      $"GET:{UriAuthenticationRefresh}",
                                                                                      default, header);
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        /// <summary>
        ///     Retrieving authorization data (policies, user info, associated devices)
        /// </summary>
        /// <param name="claimsToken">ClaimsToken received in authentication</param>
        /// <param name="deviceClaimsToken">Untrusted claims token containing info about device and scripts evaluation results</param>
        /// <returns>Authorization data including policies and identified devices(<see cref="IIdentifyDevice" />)</returns>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) {
            // This value is added to the fetcher's normal timeout for this request only; the
            // fetcher decides its unit.
            const int extraTimeout = 5;
            try {
                // The device claims token goes inside the Authorization header as the untrusted
                // claims token, not in a request body.
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var response =
                    Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", default,
                                                                              header, extraTimeout);
                return TokenParser.ParseAuthorizationData(response);
            } catch (ArgumentNullException) {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// No Authorization header is sent: the device is not yet on-boarded, so the contract built
        /// from the provider and device info is the only credential.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);

            var response =
                Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}",
                                                                          authenticationContract);
            return response.ToSeed();
        }

        /// <summary>
        /// The OTP and the RADIUS state from the seed step are wrapped together into the contract.
        /// The claims token is optional, as in GetClaimsToken, and the reply goes through the same
        /// script filtering.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo,
                                                 string otp, string onBoardingRadiusState, int extraTimeout) {
            Log.Trace("[OnBoardWithOtp]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.Otp = new OnBoardingOtp() {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader header = null;
            if (claimsToken != null) {
                header = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authenticationContract, header, UriOnBoardingOtpAuthentication,
                                                 extraTimeout);
        }

        /// <summary>
        /// Only the new claims token is returned. Script filtering still runs inside
        /// RequestAuthenticationResponse, but its results are dropped here. The timeout from the
        /// request info becomes the extra timeout.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken,
                                                           OtpRequestInformation info) {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);
            var verifyContract = new OtpContract() {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId
            };

            return RequestAuthenticationResponse(verifyContract, header, UriOtpAuthentication, info.Timeout)
                .ClaimsToken;
        }

        /// <summary>
        /// Every credential field in the info is copied: SAML response, ID token, signed data and
        /// password. Which of them are set depends on the caller.
        /// </summary>
        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken,
                                                       EnterPasswordInfo info) {
            Log.Debug($"'{info}'");
            var header = CreateAuthorizationHeader(claimsToken);
            var enterPasswordContract = new EnterPasswordContract() {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty
                    ? info.RemedyProperties.ProviderId.ToString()
                    : null
            };

            return RequestAuthenticationResponse(enterPasswordContract, header, UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        ///     Sends public key to obtain signed certificate
        /// </summary>
        /// <param name="claimsToken">ClaimsToken retrieved in login</param>
        /// <param name="publicKey">Public key to distribute from controller's certificate authority</param>
        /// <returns>Signed certificate</returns>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) {
            // The public key goes out in the body, and the signed certificate text comes back in
            // the reply.
            var header = CreateAuthorizationHeader(claimsToken);
            var requestSignCert = new PublicKeyContract { PublicKey = publicKey };

            var responseSignCert = Request<CertificateContract, PublicKeyContract>(
                                                                                   $"POST:{UriSignCertificate}",
                                                                                   requestSignCert, header);
            // If the fetcher returns no object, this returns null instead of throwing.
            return responseSignCert?.Certificate;
        }

        /// <summary>
        /// The CA certificate is fetched without any Authorization header, so it can be called
        /// before login.
        /// </summary>
        public string GetCaCertificate() {
            Log.Debug("Retrieve CaCertificate");
            var response = Request<CertificateContract, object>($"GET:{UriCaCertificate}", default, null);
            return response?.Certificate;
        }

        /// <summary>
        /// Unlike the current CA certificate, the next one requires a claims token.
        /// </summary>
        public string GetNextCaCertificate(ClaimsToken claimsToken) {
            Log.Debug("Retrieve next CaCertificate");
            var header = CreateAuthorizationHeader(claimsToken);
            var response =
                Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", default, header);
            return response?.Certificate;
        }

        /// <summary>
        /// The name is percent-escaped into the path, e.g. "a b/c" becomes "a%20b%2Fc". A 404 reply
        /// returns null, while other HTTP errors still throw.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name) {
            try {
                var response =
                    Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", default,
                                                        null);

                return response;
            } catch (HttpNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Besides 404, an IOException also returns null here. Transport failures are therefore
        /// reported as "not found" for lookups by id, unlike GetProviderByName.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id) {
            try {
                var response =
                    Request<ProviderNameObject, object>(
                                                        $"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}",
                                                        default,
                                                        null);

                return response;
            } catch (Exception e) when (e is HttpNotFoundException || e is IOException) {
                return null;
            }
        }

        /// <summary>
        /// Each name is URL-encoded and repeated as a query parameter. Example: ["a b", "c"] gives
        /// "?name=a+b&amp;name=c"; an empty sequence gives "?name=".
        /// </summary>
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
                                                              IEnumerable<string> scriptsToDownload) {
            Log.Debug("Downloading scripts");
            var header = CreateAuthorizationHeader(claimsToken);
            var response =
                Request<DeviceScriptFilesContract, object>(
                                                           $"GET:{UriDeviceScriptsDownload}?name={
                                                               string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)
                                                                          )
                                                           }", default, header);
            return response.Data;
        }

        /// <summary>
        /// This call goes straight to the fetcher's Upload rather than Request, so a not-acceptable
        /// reply is not turned into the version exception. Example: id "42" and host "h" give
        /// "/logs/42?hostname=h".
        /// </summary>
        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname) {
            Log.Debug("Uploading logs");
            var header = CreateAuthorizationHeader(claimsToken);

            var uri = string.Format(UriUploadLogs, id, controllerHostname);
            _fetcher.Upload(uri, filePath, header);
        }

        /// <summary>
        /// The POST is sent with only the auth header, and any response object is discarded.
        /// </summary>
        public void Logout(ClaimsToken claimsToken) {
            var header = CreateAuthorizationHeader(claimsToken);
            Request<object, object>($"POST:{UriLogout}", default, header);
        }
    }
}
