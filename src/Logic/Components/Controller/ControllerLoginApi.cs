/*
 * Logs a client in to a controller and collects the tokens it needs. InitializeController stores
 * the controller URL, checks a newly retrieved CA certificate against the expected fingerprints
 * and looks up the named identity provider. LoginAsync then gets a claims token, entitlement
 * tokens and a VPN certificate, in that order. The steps share _controllerUrl and
 * _identityProvider, and IsOperationValid checks that they are set before they are used. Many
 * connection, HTTP and parsing failures are logged, raise OnCollectiveFailoverTriggered, and are
 * rethrown as ErrorMessageException or IOErrorMessageException with a display message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Action = System.Action;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Holds the state for a single controller at a time. Calling InitializeController again replaces
/// the URL and clears the identity provider.
/// </summary>
public class ControllerLoginApi : IControllerLoginApi, IDisposable
  {
   private readonly IControllerApi _controllerApi;
   private readonly ICertificateProvider _certificateProvider;
   private readonly ISecureStorage _secureStorage;
   private readonly ITokenProvider _tokenProvider;
   /// <summary>
   /// Passed straight to RetrieveCaCertificate when a new controller is set.
   /// </summary>
   private readonly bool _requireCaCertificateInSystemStorage;
   /// <summary>
   /// Stays null until SetNewController runs, and CleanUp sets it back to null. Most public
   /// operations throw InvalidOperationException while it is null.
   /// </summary>
   private ControllerUrl _controllerUrl;
   /// <summary>
   /// Cleared by SetNewController and set again only after the provider lookup succeeds. LoginAsync
   /// overwrites it with the provider from LoginData.
   /// </summary>
   private IdentityProvider _identityProvider;
   /// <summary>
   /// Two seconds. Both DNS checks use it, as the LookupClient timeout on desktop and as the
   /// cancellation delay on mobile.
   /// </summary>
   private readonly TimeSpan _dnsResponseTimeout;

   public ControllerLoginApi(
     IControllerApi controllerApi,
     ICertificateProvider certificateProvider,
     ISecureStorage secureStorage,
     ITokenProvider tokenProvider,
     bool requireCaCertificateInSystemStorage)
   {
    this._controllerApi = controllerApi;
    this._certificateProvider = certificateProvider;
    this._secureStorage = secureStorage;
    this._tokenProvider = tokenProvider;
    this._requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
    this._dnsResponseTimeout = TimeSpan.FromSeconds(2.0);
  }

   /// <summary>
   /// Raised just before many connection, HTTP and parsing failures are rethrown. It is not raised
   /// for authentication, on-boarding or cryptographic errors.
   /// </summary>
   public event Action OnCollectiveFailoverTriggered;

   /// <summary>
   /// Clears the claims token and authorization data on the token provider and the certificate
   /// provider's login tokens, so a failed login leaves none of them set.
   /// </summary>
   private void CleanLoginTokens()
  {
    this._tokenProvider.ClaimsToken = null;
    this._tokenProvider.AuthorizationData = null;
    this._certificateProvider.CleanLoginTokens();
  }

   /// <summary>
   /// With checkAll false only the controller URL is required. LoginAsync relies on this because it
   /// sets the identity provider itself after this check.
   /// </summary>
   private void IsOperationValid(bool checkAll = false)
  {
    if (this._controllerUrl == null)
    {
      Log.Error("Login called without Controller URL.");
      throw new InvalidOperationException();
    }
    if (!checkAll)
      return;
    if (this._identityProvider == null)
    {
      Log.Error("Login called without Identity Provider.");
      throw new InvalidOperationException();
    }
  }

   public bool IsControllerInitialized()
  {
    // True only after InitializeController has succeeded and the controller API reports that it is
    // initialized. A failed provider lookup leaves _identityProvider null, so this returns false.
    return this._controllerUrl != null && this._identityProvider != null && this._controllerApi.IsInitialized;
  }

   /// <summary>
   /// The fingerprint check runs only when SetNewController hands back a new certificate. When the
   /// existing CA certificate is used, or after a CA migration, the check is skipped.
   /// newCertificateFingerprint tells the caller which expected fingerprint matched.
   /// </summary>
   public void InitializeController(
     ControllerUrl controllerUrl,
     string caFingerprint,
     string identityProviderName,
     string nextCaFingerprint,
     out IdentityProvider identityProvider,
     out string newCertificate,
     out string newCertificateFingerprint)
  {
    // Set up front so the out value is defined on every path, including when no new certificate
    // was returned.
    newCertificateFingerprint = null;
    this.SetNewController(controllerUrl, out newCertificate);
    if (!string.IsNullOrEmpty(newCertificate))
    {
      // A newly retrieved certificate with no expected fingerprint cannot be verified, so it is
      // rejected.
      if (string.IsNullOrEmpty(caFingerprint))
      {
        Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
      }
      string certificateThumbprint = newCertificate.GetSha256ThumbprintLower();
      if (!ControllerLoginApi.CheckFingerprints(certificateThumbprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
      {
        // CheckFingerprints always writes nextCaFingerprint on a mismatch, so the value is reset
        // to null before throwing.
        newCertificateFingerprint = null;
        Log.Warn($"CA fingerprint does not match the one from the URL. URL: {caFingerprint}, Controller: {certificateThumbprint}\nFull Certificate: " + newCertificate);
        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
      }
      Log.Info("CA fingerprint verified.");
    }
    identityProvider = this.FetchIdentityProvider(identityProviderName);
    Log.Info("Identity Provider " + identityProviderName + " found.");
    // Stored only after the lookup succeeds, because SetNewController cleared it at the start.
    this._identityProvider = identityProvider;
  }

   /// <summary>
   /// Compares without regard to case, first against the current fingerprint and then against the
   /// next one. Example: controller "ab12" with caFingerprint "AB12" returns true with "AB12". With
   /// caFingerprint "ff00" and next "AB12" it returns true with "AB12". With an empty next value it
   /// returns false.
   /// </summary>
   private static bool CheckFingerprints(
     string caFingerprintOnController,
     string caFingerprint,
     string nextCaFingerprint,
     out string matchingFingerprint)
  {
    if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
    {
      matchingFingerprint = caFingerprint;
      return true;
    }
    matchingFingerprint = nextCaFingerprint;
    return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
  }

   private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
  {
    // The URL is stored before any request is made, so it stays set even if retrieval fails below.
    this._controllerUrl = controllerUrl;
    this._identityProvider = null;
    Log.Debug($"HostInfo '{controllerUrl}'");
    try
    {
      newCertificate = this._certificateProvider.RetrieveCaCertificate(controllerUrl, this._controllerApi, this._secureStorage, this._requireCaCertificateInSystemStorage);
      try
      {
        // Uses the newly retrieved certificate if there is one, otherwise the certificate the
        // provider already holds.
        this._controllerApi.Initialize(controllerUrl, newCertificate ?? this._certificateProvider.CaCertificate);
      }
      catch (CertificateInvalidException ex)
      {
        // If the CA is invalid and migrating to the next CA succeeds, setup carries on with no new
        // certificate. InitializeController then skips the fingerprint check.
        newCertificate = null;
        if (!ex.InvalidCa || !this._controllerApi.MigrateNextCaCertificate())
          throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
      }
    }
    catch (ApiVersionIncompatibleException ex)
    {
      newCertificate = null;
      Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
      throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
    }
    catch (CertificateInvalidException ex)
    {
      // Handles certificate errors raised by RetrieveCaCertificate or while migrating inside the
      // inner handler. An error from the inner Initialize call itself has already been turned into
      // ErrorMessageException.
      Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {ex.Message}");
      throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
    }
    catch (HttpException ex)
    {
      // A status below 500, for example 404, is reported as the host not being a controller. A
      // status of 500 or above is reported as an internal error.
      if (ex.StatusCode < 500)
      {
        Log.Error($"Request to controller '{this._controllerUrl}' during provider CA retrieval has been rejected with {ex.StatusCode}.");
        throw new ErrorMessageException(DisplayMessages.NotAController);
      }
      Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
    catch (IOException ex)
    {
      Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
      // Uses the IOException message as the display text, so connection failures stay a separate
      // exception type.
      throw new IOErrorMessageException(ex.Message);
    }
  }

   /// <summary>
   /// A null contract means the controller does not know the name. IOException and certificate
   /// errors are not caught here and reach the caller unchanged.
   /// </summary>
   private IdentityProvider FetchIdentityProvider(string identityProviderName)
  {
    try
    {
      ProviderNameObject providerByName = this._controllerApi.FetchIdentityProviderByName(identityProviderName);
      if (providerByName == null)
      {
        Log.Info("Identity Provider " + identityProviderName + " could not be found.");
        throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
      }
      return IdentityProvider.CreateDefaultProviderFromContract(providerByName);
    }
    catch (HttpException ex)
    {
      if (ex.StatusCode < 500)
      {
        Log.Error($"Request to controller '{this._controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
        throw new ErrorMessageException(DisplayMessages.NotAController);
      }
      Log.Error($"Request to controller '{this._controllerUrl}' during provider name retrieval." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
  }

   /// <summary>
   /// Gets the claims token, then the entitlement tokens, then the VPN certificate. On each handled
   /// failure the login tokens are cleared, so no partial token set remains.
   /// </summary>
   public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
  {
    this.IsOperationValid();
    // Replaces any provider set by InitializeController with the one chosen for this login.
    this._identityProvider = loginData.IdentityProvider;
    Log.Info("Logging in using '" + this._identityProvider.Name + "'.");
    try
    {
      await this.LoginControllerAsync(loginData, displayMessages);
      this.RetrieveEntitlementToken(loginData);
      this.UpdateVpnToken();
      Log.Debug("Successfully retrieved all tokens during login.");
    }
    catch (NoEntitlementException)
    {
      // Thrown by RetrieveEntitlementToken when the controller returns zero tokens.
      this.CleanLoginTokens();
      throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
    }
    catch (ErrorMessageException)
    {
      Log.Debug("Failed to login.");
      this.CleanLoginTokens();
      throw;
    }
    catch (ApiVersionIncompatibleException ex)
    {
      Log.Error($"Incompatible API version with controller '{this._controllerUrl}' on login. Details: {ex.Message}]");
      this.CleanLoginTokens();
      throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
    }
    catch (OnBoardingOtpException)
    {
      // Rethrown unchanged so the caller can ask for the OTP and continue with
      // LoginWithOnBoardingOtpAsync.
      Log.Info("Two factor authentication required for on-boarding.");
      this.CleanLoginTokens();
      throw;
    }
    catch (CertificateInvalidException ex)
    {
      Log.Error($"SSL certificate of controller '{this._controllerUrl}' is not accepted. Reason: {ex.Message}");
      this.CleanLoginTokens();
      throw new ErrorMessageException(ex.Message);
    }
  }

   /// <summary>
   /// Needs both the URL and the identity provider, which LoginAsync has already set. The OTP
   /// response may be null, in which case no password warning is added. Unlike LoginAsync, its
   /// failure handlers raise the failover event and do not clear tokens.
   /// </summary>
   public async Task LoginWithOnBoardingOtpAsync(
    LoginData loginData,
    string otp,
    Func<bool> isCanceled)
  {
    this.IsOperationValid(true);
    try
    {
      ControllerLoginApi.AddPasswordWarningUserActionIfNeeded(loginData, (await this._controllerApi.ValidateOnBoardingOtpAsync(this._identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false))?.PasswordWarning);
      this.RetrieveEntitlementToken(loginData);
      this.UpdateVpnToken();
      Log.Debug("Successfully retrieved all tokens during login.");
    }
    catch (NoEntitlementException)
    {
      // For SAML providers the NoEntitlementException reaches the caller unchanged. Other
      // providers get the display message instead.
      if (loginData.IdentityProvider is SamlProvider)
        throw;
      else
        throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
    }
    catch (ApiVersionIncompatibleException ex)
    {
      Log.Error($"Incompatible API version with controller '{this._controllerUrl}' on login. Details: {ex.Message}]");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
    }
    catch (CertificateInvalidException ex)
    {
      Log.Error($"SSL certificate of controller '{this._controllerUrl}' is not accepted. Reason: {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(ex.Message);
    }
    catch (IOException ex)
    {
      Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + ex.Message);
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(ex.Message);
    }
    catch (HttpException)
    {
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
    catch (ArgumentException ex)
    {
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
    }
    catch (FormatException ex)
    {
      Log.Error($"JSON parsing error. {ex}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
    }
  }

   /// <summary>
   /// May return null when the name is unknown. After an invalid-CA error it migrates to the next
   /// CA and retries once. Any exception from that retry is not handled by the catches below.
   /// </summary>
   public ProviderNameObject GetProviderDetails(string providerName)
  {
    try
    {
      Log.Info("Fetching provider details for '" + providerName + "'.");
      return this._controllerApi.FetchIdentityProviderByName(providerName);
    }
    catch (CertificateInvalidException ex)
    {
      if (!ex.InvalidCa || !this._controllerApi.MigrateNextCaCertificate())
        throw new IOErrorMessageException(ex.Message);
      return this._controllerApi.FetchIdentityProviderByName(providerName);
    }
    catch (IOException ex)
    {
      Log.Error($"Connection to controller '{this._controllerUrl}' has failed. Reason: {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
    }
    catch (HttpException ex)
    {
      Log.Error($"Request to controller '{this._controllerUrl}' has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
  }

   /// <summary>
   /// Clears the certificate provider's login tokens before asking for a new claims token. On an
   /// invalid CA it migrates and retries once. Each HTTP failure type is mapped to its own
   /// exception for LoginAsync to handle.
   /// </summary>
   private async Task LoginControllerAsync(
     [NotNull] LoginData loginData,
     AuthenticationDisplayMessages authenticationDisplayMessage)
  {
    Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
    this._certificateProvider.CleanLoginTokens();
    try
    {
      PostAuthenticationResponse response = await this._controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
      // ArgumentNullException derives from ArgumentException, so a null response is caught by the
      // ArgumentException handler below. That handler raises the failover event and shows the
      // contact-administrator message.
      if (response == null)
        throw new ArgumentNullException(nameof (response));
      ControllerLoginApi.AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
    }
    catch (CertificateInvalidException ex)
    {
      if (!ex.InvalidCa || !this._controllerApi.MigrateNextCaCertificate())
        throw;
      PostAuthenticationResponse response = await this._controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
      ControllerLoginApi.AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
    }
    catch (HttpSeeOtherException)
    {
      // Rethrown unchanged, ahead of the general HttpException handler, so it does not become an
      // internal error and does not raise the failover event.
      throw;
    }
    catch (HttpNotAcceptableException ex)
    {
      this.OnCollectiveFailoverTriggered?.Invoke();
      // LoginAsync catches this and turns it into ApiIncompatibleError.
      throw new ApiVersionIncompatibleException(ex.Message, ex);
    }
    catch (IOException ex)
    {
      Log.Error($"Connection to controller '{this._controllerUrl}' during login has failed. Reason: {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new IOErrorMessageException(ex.Message);
    }
    catch (HttpUnauthorizedException)
    {
      Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
      // Discards the identity provider's token before reporting that authentication failed.
      this._identityProvider.DiscardToken(true);
      throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
    }
    catch (HttpPreconditionFailedException ex)
    {
      // The 412 body is parsed as an on-boarding error. OtpRequired switches the flow to OTP entry
      // and carries the message and username with it.
      OnBoardingRestErrorContract boardingRestErrorContract = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
      if (boardingRestErrorContract.OtpRequired)
      {
        throw new OnBoardingOtpException
        {
          OtpMessage = boardingRestErrorContract.OtpMessage,
          Username = boardingRestErrorContract.Username
        };
      }
      Log.Warn($"On-boarding failed on the controller '{this._controllerUrl}'. " + boardingRestErrorContract.Message);
      throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
    }
    catch (HttpException ex)
    {
      Log.Error($"Request to controller '{this._controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
    catch (CryptographicException ex)
    {
      // Shows the exception's own message and does not raise the failover event.
      throw new ErrorMessageException(ex.Message);
    }
    catch (ArgumentException ex)
    {
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
    }
    catch (FormatException ex)
    {
      Log.Error($"JSON parsing error. {ex}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
    }
  }

   /// <summary>
   /// Does nothing for a null warning. Otherwise it adds a consumable with the warning's message
   /// and expiry for the caller to show.
   /// </summary>
   private static void AddPasswordWarningUserActionIfNeeded(
     LoginData loginData,
     PasswordWarningContract passwordWarning)
  {
    if (passwordWarning == null)
      return;
    loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
  }

   /// <summary>
   /// Zero tokens raise NoEntitlementException, which is not caught here and reaches the caller. A
   /// license error keeps its HTTP status code. A claims token failure does not raise the failover
   /// event.
   /// </summary>
   private void RetrieveEntitlementToken(LoginData loginData)
  {
    this.IsOperationValid(true);
    try
    {
      Log.Info("Getting entitlement tokens for the first time.");
      AuthorizationData authorizationData = this._controllerApi.UpdateEntitlementTokens();
      if (authorizationData.Tokens.Count > 0)
      {
        Log.Debug("Successfully retrieved entitlement token(s) during login.");
        this.UpdateLoginData(loginData, authorizationData);
      }
      else
      {
        Log.Info("No entitlement token could be retrieved during login.");
        throw new NoEntitlementException();
      }
    }
    catch (IOException ex)
    {
      Log.Error($"Retrieving new entitlement token from '{this._controllerUrl}' during login has failed." + $" Reason: {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new IOErrorMessageException(ex.Message);
    }
    catch (HttpLicenseException ex)
    {
      Log.Warn($"The user license limit has been reached on the controller '{this._controllerUrl}'.");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.LicenseError, ex.StatusCode);
    }
    catch (HttpException ex)
    {
      Log.Error($"Retrieving entitlement token from controller '{this._controllerUrl}' during login has been rejected." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(ex.Message);
    }
    catch (FormatException ex)
    {
      Log.Error($"JSON parsing error. {ex}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
    }
    catch (InvalidClaimsTokenException ex)
    {
      Log.Warn("Claims token update failed: " + ex.Message);
      throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
    }
  }

   private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
  {
    if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
      loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
    // Always overwritten. It becomes null when the controller sends no client settings.
    loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
  }

   /// <summary>
   /// A false result from the controller API is reported as a generic login failure.
   /// </summary>
   private void UpdateVpnToken()
  {
    this.IsOperationValid(true);
    try
    {
      Log.Info("Updating vpn certificate.");
      if (this._controllerApi.UpdateVpnCertificate())
      {
        Log.Debug("Successfully retrieved vpn certificate during login.");
      }
      else
      {
        Log.Info("Vpn certificate could not be retrieved during login.");
        throw new ErrorMessageException(DisplayMessages.LoginFailed);
      }
    }
    catch (IOException ex)
    {
      Log.Error($"Retrieving vpn certificate from controller '{this._controllerUrl}' during login has failed." + $" Reason: {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new IOErrorMessageException(ex.Message);
    }
    catch (HttpException ex)
    {
      Log.Error($"Retrieving vpn certificate from controller '{this._controllerUrl}' during login has been rejected." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
      this.OnCollectiveFailoverTriggered?.Invoke();
      throw new ErrorMessageException(ex.Message);
    }
  }

   public IOtpSeed InitializeOnBoardingOtpSeed()
  {
    return this._controllerApi.InitializeOnBoardingOtpSeed(this._identityProvider);
  }

   private static bool IsMobile
  {
     // Android and iOS use the system resolver instead of DnsClient.
     get => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
  }

   /// <summary>
   /// Returns true whenever the A-record query finishes without throwing, whatever records come
   /// back. Any exception, including a null controller URL, returns false.
   /// </summary>
   public async Task<bool> IsDnsResponsive()
  {
    if (ControllerLoginApi.IsMobile)
      return await this.HandleMobileIsDnsResponsive();
    try
    {
      LookupClient client = new LookupClient();
      await client.QueryAsync(new DnsQuestion(this._controllerUrl.Url.Host, QueryType.A, QueryClass.IN), new DnsQueryAndServerOptions()
      {
        UseCache = false,
        Timeout = this._dnsResponseTimeout
      });
      return true;
    }
    catch (Exception ex)
    {
      Log.Debug("DNS lookup failed: " + ex.Message);
      return false;
    }
  }

   /// <summary>
   /// Returns true only when the system resolver gives back at least one address within the
   /// timeout. An empty or missing host name returns false without a lookup.
   /// </summary>
   private async Task<bool> HandleMobileIsDnsResponsive()
  {
    string hostname = this._controllerUrl?.Url?.Host;
    if (string.IsNullOrWhiteSpace(hostname))
      return false;
    try
    {
      // Cancels the lookup once the timeout passes. The resulting exception is caught below and
      // returns false.
      using (CancellationTokenSource cts = new CancellationTokenSource(this._dnsResponseTimeout))
      {
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(hostname, cts.Token).ConfigureAwait(false);
        return addresses != null && addresses.Length != 0;
      }
    }
    catch (Exception ex)
    {
      Log.Debug("DNS resolution failed for host '" + hostname + "': " + ex.Message);
      return false;
    }
  }

   /// <summary>
   /// Clears the tokens first, then the URL and provider, so IsControllerInitialized returns false
   /// afterwards, and finally resets the controller API.
   /// </summary>
   public void CleanUp()
  {
    this.CleanLoginTokens();
    this._controllerUrl = null;
    this._identityProvider = null;
    this._controllerApi.CleanUp();
  }

   public void Dispose() => this.CleanUp();
}
