/*
 * Runs the client's periodic exchange with a controller. Each pass is gated by a retry timer.
 * Discovery runs once, then a token state machine moves through claims token refresh or sign-in,
 * MFA, entitlement update, VPN certificate issue, device claims and next-CA checks. ProcessAsync
 * restarts the timer before the work and resets it after a pass that ends without a pending claims
 * update, so failing passes wait for the timer. The TokenUpdateStatus field is shared between
 * InternalProcessAsync and the callbacks handed to renewal and MFA consumables. Dispose logs out,
 * waiting at most three seconds, and then cleans up the API.
 */
using Shared.Base.Types;
using Shared.Client.Constants;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Notifications;
using Shared.Client.Logic.Components.Ui.Notifications.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders;
using Shared.Ssl.Exceptions;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Raised by the MFA consumable's logout callback, with false and an internal-error
        /// message.
        /// </summary>
        public event LogoutDelegate OnLogout;
        /// <summary>
        /// Its result decides renewal: true moves the status to TokenRenewalOngoing, while false or
        /// no subscriber starts token renewal through the user.
        /// </summary>
        public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        public event Action OnCollectiveFailoverTriggered;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Not readonly because InitializeProviderHandler creates it lazily on first need.
        /// </summary>
        private ProviderHandler _providerHandler;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        /// <summary>
        /// Gates ProcessAsync. The exception handlers in InternalProcessAsync compare its
        /// RetryCount with ControllerIntervals limits and replace its Timeout.
        /// </summary>
        private readonly RetryTimer _controllerRetryTimer;
        /// <summary>
        /// Restarted only after a successful device claims update, so a failing update is tried
        /// again on the next pass.
        /// </summary>
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;

        /// <summary>
        /// Shared state of the token flow, written here, in the handlers and in consumable
        /// callbacks.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        /// <summary>
        /// Starts true so the first pass with a claims token checks for a next CA. Each new claims
        /// token sets it true again.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // With both validities marked Valid, the first pass requests no token update until the
            // token provider reports otherwise.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            // Created with Behavior.Inactive and restarted with Behavior.Normal by each pass that
            // gets past the timeout check.
            _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            // Logout runs on the thread pool and is waited on for three seconds at most. CleanUp
            // below still runs if logout hangs or fails, because failures are caught and logged
            // inside the task.
            Task.Run(() =>
            {
                try
                {
                    Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Log.Debug("Logout successful.");
                }
                catch (Exception e)
                {
                    Log.Info($"Logout failed. Reason: {e.Message}");
                }
            }).Wait(TimeSpan.FromSeconds(3));

            Log.Debug("Cleaning up controller API.");
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info($"Network should be back up. Let's reset the controller retry timer.");
            // Does the same reset that ProcessAsync does after a successful pass, so the
            // controller can be contacted again without waiting out a grown interval.
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Passes arriving before the retry timeout do nothing.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarting before the work means any failure below leaves the timer running, so
                // the next attempt waits. Handlers inside InternalProcessAsync may still replace
                // its Timeout.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                await InternalProcessAsync(currentTime);

                // A claims token update still pending has failed, and keeps its retry count and timeout.
                if (_tokenUpdateStatus != TokenUpdateStatus.UpdateClaimsToken)
                {
                    _controllerRetryTimer.Reset();
                }
            }
            catch (CertificateInvalidException e) when (e.InvalidCa)
            {
                // Alternates on each rejected CA: from NoUpdate or VpnCert it tries the next CA,
                // and a rejection while on NextCaCert goes back to NoUpdate. Two rejections in a
                // row therefore return to the old CA.
                switch (_certificateProvider.CertificationForceUpdate)
                {
                    case CertificationForceUpdate.NextCaCert:
                        Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                        break;
                    default:
                        Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                        break;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // This exception leaves ProcessAsync. The other caught exceptions are only logged,
                // and the timer restarted above delays the retry.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // Created once, with false as its flag, and reused by every later call.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }

        private async Task InternalProcessAsync(Time currentTime)
        {
            // Discovery runs only while the API is uninitialized and both a URL and a CA
            // certificate are set. An empty minimum version skips the version check.
            if (ShouldInitialize())
            {
                var controllerAndActiveOtpResponse = await _controllerApi.GetDiscoveryAsync();
                if (!String.IsNullOrEmpty(Constants.Api.MinimumApiVersion) && Version.Numeric(controllerAndActiveOtpResponse.ApiVersion) < Version.Numeric(Constants.Api.MinimumApiVersion))
                {
                    throw new ApiVersionIncompatibleException($"API Version '{Constants.Api.MinimumApiVersion}' required to connect to and use this controller. API Version {controllerAndActiveOtpResponse.ApiVersion} is not supported and isn't compatible with current client.");
                }
                // The API version is stored before the provider handler gets the identity provider
                // contract from the same discovery response.
                _controllerApi.UpdateApiVersion(controllerAndActiveOtpResponse.ApiVersion);
                InitializeProviderHandler();
                _providerHandler.InitializeIdpContract(controllerAndActiveOtpResponse.IdentityProvider);
                _identityProvider.EvsatixVersion = controllerAndActiveOtpResponse.Version;
                _controllerApi.ClientConnections = controllerAndActiveOtpResponse.ClientConnections;
            }

            // Tokens running out (or marked so) ask for a claims token refresh or new entitlements.
            if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                // Only evaluated when idle, so an update already in progress is not overwritten.
                // Claims validity is tested first: if both tokens are not valid, the claims
                // refresh comes first. The entitlement update follows, because
                // HandleNewClaimsToken sets UpdateEntitlement.
                _tokenUpdateStatus = _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid ? TokenUpdateStatus.RefreshClaimsToken
                    : _tokenProvider.EntitlementTokensValidity != TokenValidity.Valid ? TokenUpdateStatus.UpdateEntitlement
                    : TokenUpdateStatus.NoUpdate;
            }

            if (ShouldRefreshClaimsToken())
            {
                // Becomes StartTokenRenewal or UpdateClaimsToken, and both are handled further
                // down in this same pass.
                UpdateOrRenewClaimsToken();
            }

            // A session on a fallback profile goes back to the preferred one instead of asking the user.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                // Comparing with true treats a missing subscriber, which gives null, as false.
                if (OnRefreshSelectedProfile?.Invoke() == true)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                }
                else
                {
                    await InitiateTokenRenewalAsync();
                }
            }

            if (ShouldUpdateClaimsToken())
            {
                // Discovery may have been skipped on this pass, so the handler is made sure to
                // exist before authenticating.
                InitializeProviderHandler();

                try
                {
                    var response = await _controllerApi.PostAuthenticationAsync(_identityProvider);
                    // Any other flow type leaves the status at UpdateClaimsToken. The next pass
                    // then posts again, and ProcessAsync keeps the timer.
                    switch (response.LoginFlowType)
                    {
                        case LoginFlowType.Mfa:
                            await HandleLoginMfaAsync(response.OnBoardingRestErrorContract);
                            break;
                        case LoginFlowType.LoggedIn:
                            HandleNewClaimsToken(response);
                            break;
                    }
                }
                catch (ClaimsTokenExpiredException)
                {
                    // At the retry limit, secrets are forgotten, an error is shown and the renewal
                    // result is reported as null. Below the limit only a warning is shown.
                    if (_controllerRetryTimer.RetryCount == ControllerIntervals.CredentialsExpiredRetryCount)
                    {
                        _identityProvider.ForgetSecrets();

                        ErrorMessageNotificationHandler.Instance.ReportForController(
                            _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken ?
                                DisplayMessages.SessionExpired :
                                DisplayMessages.CredentialsExpired,
                                _controllerUrl.ToString(), ConsoleMessage.MessageType.Error);

                        _userActionLifeCycleLogic.TokenRenewalResult(null);
                    }
                    else
                    {
                        SecureLogger.Info("Credentials are not valid for controller.");

                        if (_tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken)
                        {
                            ForceReAuthenticate();

                            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;

                            ErrorMessageNotificationHandler.Instance.ReportForController(DisplayMessages.SessionExpired, _controllerUrl.ToString(), ConsoleMessage.MessageType.Warning);
                        }
                        else
                        {
                            // The one-try-left text appears from two below the limit. With a limit
                            // of 5, counts 3 and 4 get it and lower counts get the few-tries text.
                            string[] messageParts = {
                            DisplayMessages.CredentialsNoLongerValid,
                            (_controllerRetryTimer.RetryCount >= ControllerIntervals.CredentialsExpiredRetryCount - 2)
                                ? DisplayMessages.OneShotTryLeft
                                : DisplayMessages.FewShotTriesLeft
                            };

                            ErrorMessageNotificationHandler.Instance.ReportForController(string.Join(" ", messageParts), _controllerUrl.ToString(), ConsoleMessage.MessageType.Warning);
                        }
                    }

                    // The status stays UpdateClaimsToken, so ProcessAsync does not reset the timer
                    // and this longer timeout holds for the next attempt.
                    _controllerRetryTimer.Timeout = ControllerIntervals.CredentialsExpiredTimeout;
                }
                catch (UnknownUserException)
                {
                    // Only the attempt at the limit count shows an error to the user. Earlier
                    // attempts just log.
                    if (_controllerRetryTimer.RetryCount == ControllerIntervals.UnknownUserRetryCount)
                    {
                        ErrorMessageNotificationHandler.Instance.ReportForController(DisplayMessages.NoSuchUserFound, _controllerUrl.ToString(), ConsoleMessage.MessageType.Error);
                    }
                    else
                    {
                        SecureLogger.Info($"No such user '{_identityProvider.UserName}' found on {_identityProvider.Name}.");
                    }

                    _controllerRetryTimer.Timeout = ControllerIntervals.UnknownUserTimeout;
                }
                catch (CryptographicCachedPinException)
                {
                    // Same pattern as above: the user is told at the limit count, and earlier
                    // attempts only log the device path.
                    if (_controllerRetryTimer.RetryCount == ControllerIntervals.CryptographicCachedPinRetryCount)
                    {
                        ErrorMessageNotificationHandler.Instance.ReportForController(
                            DisplayMessages.HardToken_PKCS11_Device_Not_Ready,
                            _identityProvider.Name,
                            ConsoleMessage.MessageType.Error);
                    }
                    else
                    {
                        SecureLogger.Info($"The cryptographic device at DevicePath {_identityProvider.PKCS11DevicePath} " +
                                          $"is not ready due the cached pin was cleared.");
                    }

                    _controllerRetryTimer.Timeout = ControllerIntervals.CryptographicCachedPinTimeout;
                }
            }

            // Needs a valid claims token. If UpdateEntitlementToken throws, the status stays
            // UpdateEntitlement and the update is repeated on a later pass.
            if (ShouldUpdateEntitlementToken())
            {
                await UpdateEntitlementToken();
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }

            if (ShouldUpdateVpnCertificate())
            {
                // The time shift is fetched only once, before the first certificate request, and
                // reused afterwards.
                _certificateProvider.TimeShift ??= await _controllerApi.GetTimeShiftAndSetClientDateTimeAsync();

                await UpdateVpnCertificateAsync();
                // The next-CA check stays on only while the provider still asks for the next CA.
                _checkNextCaCertificate = _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert;
            }

            // Unlike the other steps, this test does not look at whether the API is initialized.
            if (ShouldUpdateDeviceClaims(currentTime))
            {
                await _controllerApi.UpdateDeviceClaimsAsync();

                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
            }

            if (ShouldCheckNextCaCertificate())
            {
                // CheckForNewCaCertificateAsync returns false on success and on 404, so the check
                // stops until a new claims token sets the flag again. Other errors leave the flag
                // true.
                _checkNextCaCertificate = await CheckForNewCaCertificateAsync();
            }
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Identity providers that need the UI go through user-driven renewal. Others sign in
            // again directly.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

            // While waiting for MFA, VPN certificate updates are held back by
            // ShouldUpdateVpnCertificate.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

            _userActionLifeCycleLogic.TokenRenewalResult(null);

            // The consumable calls HandleNewClaimsToken on success and
            // HandleAuthenticationForMfaExpired on expiry. It also gets callbacks that raise
            // OnLogout or OnCollectiveFailoverTriggered.
            await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
                HandleNewClaimsToken, HandleAuthenticationForMfaExpired,
                () => OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError, 0)),
                () => OnCollectiveFailoverTriggered?.Invoke()));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // Puts the flow back to a fresh sign-in on the next pass.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            // With no warning, any pending password-expiration request is removed. With a warning,
            // a warning consumable is consumed and waited on synchronously.
            switch (authResponse.PasswordWarning)
            {
                case null:
                    _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
                    break;
                default:
                    _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(
                        authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).GetAwaiter().GetResult();
                    break;
            }

            // A new claims token always leads to an entitlement update and a fresh next-CA check.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            return _controllerApi.IsInitialized && _identityProvider != null && _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            return _controllerApi.IsInitialized && _identityProvider != null && _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            return _controllerApi.IsInitialized && _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa() =>
            _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing || _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;

        private bool ShouldUpdateVpnCertificate()
        {
            // A certificate is fetched when none exists or one is forced. The claims token must be
            // present and not expired, and no renewal or MFA may be in progress.
            return
                _controllerApi.IsInitialized &&
                (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                (_tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired) &&
                !TokenRenewalOngoingOrWaitingForMfa();
        }

        private bool ShouldCheckNextCaCertificate()
        {
            return _controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Suspended sites and expired claims tokens skip device claims whatever the timer
            // says.
            return !_siteStatusProvider.Suspended &&
                _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer() => _updateDeviceClaimsRetryTimer.Reset();

        private async Task InitiateTokenRenewalAsync()
        {
            // The status is set before awaiting, so later passes skip renewal. The callback turns
            // it into UpdateClaimsToken once the user has renewed.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        private async Task UpdateEntitlementToken()
        {
            var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync();
            Log.Info($"Entitlement tokens updated: {authorizationData.Tokens.Count} site(s).");
        }

        private async Task UpdateVpnCertificateAsync()
        {
            // UpdateVpnCertificate is synchronous and runs on the thread pool. When no certificate
            // is issued, a forced VpnCert request stays set and is tried again on a later pass.
            if (!await Task.Run(_controllerApi.UpdateVpnCertificate))
            {
                Log.Warn($"Controller '{_controllerUrl}' issued no VPN certificate.");
                return;
            }

            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
        }

        /// <summary>
        /// Keeps the controller's next CA, so that its switch to it can be followed. A check that
        /// fails throws and is made again on a later pass.
        /// </summary>
        private async Task<bool> CheckForNewCaCertificateAsync()
        {
            try
            {
                // Both outcomes return false, which ends the check until a new claims token
                // arrives.
                Log.Debug(await _controllerApi.UpdateNextCaCertificateAsync() ? "Next CA certificate kept." : "Controller has no next CA certificate.");
                return false;
            }
            catch (HttpNotFoundException)
            {
                // A 404 counts as the controller having no next CA, not as a failure.
                return false;
            }
        }

        /// <summary>The session's claims token is refused: the next update signs in afresh instead of refreshing it.</summary>
        private void ForceReAuthenticate()
        {
            _identityProvider.DiscardToken(false);
            // Marking the token Expired also blocks VPN certificate and device claims updates
            // until a new token is obtained.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        }

        /// <summary>
        /// Flow: NoUpdate moves to RefreshClaimsToken or UpdateEntitlement. A refresh becomes
        /// StartTokenRenewal, then TokenRenewalOngoing, or goes straight to UpdateClaimsToken.
        /// UpdateClaimsToken may wait at WaitingForMfa, then moves to UpdateEntitlement and back to
        /// NoUpdate.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate = 0,
            UpdateEntitlement = 1,
            UpdateClaimsToken = 2,
            StartTokenRenewal = 3,
            TokenRenewalOngoing = 4,
            RefreshClaimsToken = 5,
            WaitingForMfa = 6,
        }
    }
}
