/*
 * Runs one profile's VPN session as a state machine that moves from idle to logging in, to logged
 * in, to disconnecting, and back to logging in. CreateAsync builds the instance and enters
 * LoggingInState. After that, ProcessAsync is the periodic tick: it applies any queued state, runs
 * the current state's work, and then checks the idle timeouts. PrepareStateAsync builds the
 * connected sub-logics for a state, and DiscardState releases them; the state classes call back
 * into the internal Process methods. Events from the token provider, controller APIs, network and
 * VPN driver feed into this class, and _loginData buffers user-facing consumables until the
 * user-action logic exists.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Enums;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Acts as the state-machine host, the session API and the UI session at once, so its fields
    /// hold both login-phase and connected-phase objects.
    /// </summary>
    public class SessionLogic : IStateLogic, ISessionLogic, IUiSession
    {
        /// <summary>
        /// Backing store for ClientSettings, which is refreshed from the authorization data on
        /// every entitlement token update.
        /// </summary>
        private ControllerDefinedClientSettings? _clientSettings;

        private string? _helpUrl;
        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ControllerApi _controllerApi;

        /// <summary>
        /// Holds the controller URL and identity provider copied from the profile, the buffered
        /// consumables, and the ForceKeepMeSignedIn value that is carried into the next login.
        /// </summary>
        private readonly LoginData _loginData;
        /// <summary>
        /// These sub-logics stay null until PrepareStateAsync runs for LoggedInState, and
        /// DiscardState sets them back to null, so members that use them without a check expect the
        /// logged-in phase.
        /// </summary>
        private VpnDriverLogic? _vpnDriverLogic;
        private ControllerLogic? _controllerLogic;
        private LoginLogic? _loginLogic;
        private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
        private SitesLogic? _sitesLogic;
        private SiteStatusProvider? _siteStatusProvider;
        private IDeviceNetworkLogic? _deviceNetworkLogic;
        private ClientAppLogic? _clientAppLogic;

        /// <summary>
        /// Set by the public Logout and read on the next login pass; ProcessLoggingInAsync clears
        /// the message after one pass, but the credential flag stays until the next Logout.
        /// </summary>
        private ErrorMessage? _logoutErrorMessage;
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Guards _lastNetworkActivity, which the VPN driver's idle callback writes and
        /// EvaluateIdleTimeoutAsync reads.
        /// </summary>
        private readonly object _networkActivityLock = new();
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;
        /// <summary>
        /// Set at the start of Dispose so that a late entitlement update does not start an
        /// auto-update.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// _internalState is the active state; _queuedState is a pending transition that the next
        /// ProcessAsync applies before it runs any state work.
        /// </summary>
        private SessionLogicState _internalState;
        private SessionLogicState? _queuedState;

        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
        public IActionCenter ActionCenter { get; }
        public SessionDetailsHandler SessionDetailsHandler { get; }
        public ClientAppLogic? ClientApps => _clientAppLogic;
        /// <summary>
        /// Reports false whenever no site status provider exists, as happens outside the connected
        /// phase.
        /// </summary>
        public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
        public Profile Profile { get; }
        /// <summary>
        /// Stamped when the controller is unreachable or a collective failover runs, so the
        /// profile-group logic can tell when this profile last failed.
        /// </summary>
        public DateTimeOffset UnavailableAt { get; set; }
        public Guid? RetryGuid { get; set; }

        /// <summary>
        /// The setter pushes the current state to listeners on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public ControllerDefinedClientSettings? ClientSettings
        {
            get => _clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                _clientSettings = value;
                _statusProvider.SendCurrentState();
            }
        }
        public string? HelpUrl
        {
            get => _helpUrl;
            private set
            {
                _helpUrl = value;
                _statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Built fresh on every read from the lowercase SHA-256 thumbprint of the CA certificate
        /// and the controller host, and used to tag profile configuration updates by their source.
        /// </summary>
        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new (_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

        /// <summary>
        /// Reports Working while the VPN driver is working; otherwise it reports Online only when
        /// the sites logic is online. It reads both sub-logics directly, so it can be read only
        /// after LoggedInState has created them.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                if (_vpnDriverLogic.Status == LogicStatus.Working)
                {
                    return LogicStatus.Working;
                }
                return _sitesLogic.Status == LogicStatus.Online ? LogicStatus.Online : LogicStatus.Working;
            }
        }

        /// <summary>
        /// The constructor is private, so every instance is created here; the new object starts in
        /// IdleState and then requests LoggingInState, and if DoTransitionAsync refuses, it stays
        /// idle.
        /// </summary>
        public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
            LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
                appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider, clientType, controllerApi, controllerLoginApi);

            await instance.UpdateInternalStateAsync(new LoggingInState(instance));
            return instance;
        }

        /// <summary>
        /// Stores the dependencies and subscribes to long-lived events; Dispose removes each of
        /// these subscriptions again.
        /// </summary>
        private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
            LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            ActionCenter = actionCenter;
            // An initial state must exist before any transition, because UpdateInternalStateAsync
            // asks the current state to accept the next one.
            _internalState = new IdleState(this);
            Profile = profile;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _clientType = clientType;
            _controllerApi = controllerApi;
            _controllerLoginApi = controllerLoginApi;
            _loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
            _tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            // Both handlers are attached to the entitlement update; SessionDetailsHandler is
            // subscribed first, and HandleEntitlementTokenUpdatedAsync is subscribed after it.
            _tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
            _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
        }

        /// <summary>
        /// Marks the session as disposing, detaches the constructor's handlers, and disposes the
        /// controller, login, sites, site status and VPN driver logics along with the controller
        /// login API. The fields themselves are left in place.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
            _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
            _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
            SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
            _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
            _logoutErrorMessage = null;
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            _controllerLoginApi.Dispose();
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Does nothing when already disconnected. Otherwise it flags the site status provider as
        /// suspended, tells the session details whether a policy caused the suspend, and runs one
        /// pass that removes all sites and publishes the result.
        /// </summary>
        public async Task SuspendAsync(bool byPolicy = false)
        {
            if (ConnectionStatus.IsDisconnected())
            {
                return;
            }
            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = true;
            }
            SessionDetailsHandler.Suspend(byPolicy);
            Time currentTime = Time.GetTimeInSecondsSinceStart();

            // Passing an empty site set with the change flag set to true makes the sites logic
            // treat every current site as gone.
            _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
            ProcessVpnDriver(currentTime);
            await _clientAppLogic.ProcessAsync();
            UpdateAvailableSites();
        }

        public void ResetAllSitesDownTimeStamp()
        {
            _sitesLogic?.ResetAllSitesDownTimeStamp();
        }

        /// <summary>
        /// Sets the connection status to Connecting directly on the current state rather than
        /// through a transition. Site config is reloaded only when a site status provider exists,
        /// that is, in the connected phase.
        /// </summary>
        public void Resume()
        {
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            SessionDetailsHandler.Resume();
            if (_siteStatusProvider == null)
            {
                return;
            }
            _siteStatusProvider.Suspended = false;
            _siteStatusProvider.UpdateSiteConfig();
        }

        public void PortalBannerShown()
        {
            SessionDetailsHandler.OnPortalBannerShown();
        }

        /// <summary>
        /// The configuration change is wrapped as a consumable; before login finishes, it waits in
        /// _loginData until the user-action logic is created.
        /// </summary>
        public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
        {
            await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
        }

        /// <summary>
        /// Returns false when no user-action logic exists, because there can then be no pending
        /// request to answer.
        /// </summary>
        public async Task<bool> RespondToUserActionAsync(string id, string? answer) =>
            _userActionLifeCycleLogic != null && await _userActionLifeCycleLogic.RespondAsync(id, answer);

        public void AbortPendingUserActions(Type type)
        {
            _userActionLifeCycleLogic?.RemoveRequests(type);
        }

        public ConnectedSitesStatus GetConnectedSites()
        {
            return _sitesLogic.GetConnectedSites();
        }

        /// <summary>
        /// Checks user idle time first, and then, if the token enables it, idle time of network
        /// traffic toward the collective. A suspended session is still checked even though it
        /// counts as disconnected. The pattern test also covers null authentication data and a
        /// timeout of zero or less.
        /// </summary>
        public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
        {
            var authenticationData = _tokenProvider.AuthenticationData;
            if ((ConnectionStatus.IsDisconnected() && !IsSuspended) || authenticationData is not { InactivityTimeoutMinutes: > 0 })
            {
                return;
            }
            // Minutes are converted to seconds. For example, 15 minutes gives 900 s, so 901
            // seconds of user idle time triggers a logout.
            var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
            if (userSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive " +
                         $"for {userSecondsIdle} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
                return;
            }

            if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                return;
            }

            double networkSecondsIdle;
            lock (_networkActivityLock)
            {
                // The idle time is measured from the last recorded activity. For example, if the
                // driver reported 300 s idle at T, then at T+700 s this gives 1000 s, which
                // exceeds a 900 s limit.
                networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }
            if (networkSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                         $"for {networkSecondsIdle:F0} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
        }

        /// <summary>
        /// Nothing is torn down here: a DisconnectingState is queued and takes effect at the next
        /// ProcessAsync. If it is called repeatedly before then, the last call's flag and message
        /// win.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;
            _queuedState = new DisconnectingState(this);
        }

        /// <summary>
        /// Returns true when the controller answered, false when it failed while DNS still works
        /// (and stamps UnavailableAt), and null when DNS also fails, which points to a local
        /// network problem. The first call initializes the controller; later calls use an
        /// identity-provider fetch as the probe.
        /// </summary>
        public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (!_controllerLoginApi.IsControllerInitialized())
                    {
                        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name, null, out _, out _, out _);
                    }
                    else
                    {
                        _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                    }
                }, cancellationToken);
            }
            catch (Exception)
            {
                if (!await _controllerLoginApi.IsDnsResponsive())
                {
                    Log.Info("Looks like a local network problem, will not try other profiles yet.");
                    return null;
                }
                UnavailableAt = DateTimeOffset.UtcNow;
                _controllerApi.CleanUp();
                return false;
            }

            // A cancellation that arrives after the probe has finished still makes the result
            // false.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Controller-forced settings are applied directly, with the flag set to true, and the call
        /// blocks until the update completes.
        /// </summary>
        private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
        {
            _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns true only when it started a profile refresh, which requires this session to be a
        /// fallback and the setup logic to allow reconnecting on token renewal. The refresh is
        /// started without being awaited.
        /// </summary>
        private bool HandleRefreshSelectedProfile()
        {
            if (_statusProvider.IsSessionFallback() && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
            {
                _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
                _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the description and entitlement count to each site from its entitlement token
        /// before the list goes to the session details; a null list is passed on as it is.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites();
            sites?.ForEach(UpdateSiteDetails);
            SessionDetailsHandler.UpdateSites(sites);
        }

        /// <summary>
        /// This parameterless overload only cleans tokens and unpauses the platform; it is also the
        /// handler for the controller logic's OnLogout and does not queue a DisconnectingState.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _tokenProvider.CleanUp();
            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Removes the client certificate kept for this controller, the stored credentials for the
        /// current profile, and the OIDC refresh token kept under the identity provider's name.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
            Log.Info("Removing OIDC refresh token.");
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        /// <summary>
        /// Marks the entitlement tokens as Expired, which is stronger than the Expiring used for an
        /// IP change, after resetting the claim update timer.
        /// </summary>
        private void HandleDeviceClaimsNeedUpdate()
        {
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        /// <summary>
        /// The device network logic raises this event synchronously, so the suspend is completed
        /// with a blocking wait; it is flagged as policy-caused.
        /// </summary>
        private void HandleNetworkSuspend()
        {
            SuspendAsync(true).GetAwaiter().GetResult();
        }

        private void HandleNetworkResume()
        {
            Resume();
        }

        /// <summary>
        /// An address change resets the controller retry and device-claim timers and marks the
        /// entitlement tokens as Expiring.
        /// </summary>
        private void HandleIpAddressChange()
        {
            _controllerLogic.ResetRetryTimer();
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        /// <summary>
        /// The buffer keeps at most one update consumable because older ones are removed first.
        /// Once the user-action logic exists, the new consumable goes straight to it and the
        /// removal affects only the now-unused buffer.
        /// </summary>
        private void HandleUpdateStateChanged(Shared.Client.Logic.Components.AutoUpdate.Types.UpdateClientResult updateResult)
        {
            _loginData.Consumables.RemoveAll(consumable => consumable is Shared.Client.Logic.Components.AutoUpdate.Types.UpdateClientConsumable);
            var updateConsumable = new Shared.Client.Logic.Components.AutoUpdate.Types.UpdateClientConsumable(updateResult);
            AddConsumableAsync(updateConsumable).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Consumables arriving before the connected phase are buffered in _loginData.Consumables,
        /// and PrepareStateAsync flushes them once LoggedInState creates the user-action logic.
        /// </summary>
        private async Task AddConsumableAsync(Shared.Client.Logic.Components.UserAction.Interfaces.IConsumable updateConsumable)
        {
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateConsumable);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
            }
        }

        /// <summary>
        /// Only failed shortcut launches are reported, as an unsupported-shortcut consumable named
        /// after the launch source.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                _userActionLifeCycleLogic.ConsumeAsync(new UnsupportedShortcutConsumable(source))
                    .GetAwaiter()
                    .GetResult();
            }
        }

        private void HandleSessionDetailsUpdated()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Ignored when no sites logic exists, outside the connected phase.
        /// </summary>
        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }

        /// <summary>
        /// Turns the driver's idle seconds back into a timestamp. For example, 120 s reported at
        /// 10:00:00 stores 09:58:00, which EvaluateIdleTimeoutAsync later measures against.
        /// </summary>
        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (_networkActivityLock)
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        /// <summary>
        /// Keeps the credentials when the app setting or the identity provider's remember-me is on;
        /// the non-short-circuit | gives the same result as || for these bools. It queues a logout
        /// carrying a localized idle message with code 0.
        /// </summary>
        private async Task IdleTimeoutLogoutAsync(Time currentTime)
        {
            var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
            var keepCredentials = _statusProvider.AppSettings.KeepCredentials | rememberMe;
            Logout(removeCredentials: !keepCredentials,
                errorMessage: new(
                    message: I18NHelper.Localize("Warning.SignOutAfterIdle"),
                    code: 0));

            // While suspended, it runs a ProcessAsync pass at once so that the queued
            // DisconnectingState is applied in this call rather than on a later tick.
            if (IsSuspended)
            {
                await ProcessAsync(currentTime);
            }
        }

        /// <summary>
        /// Reacts to new entitlement tokens by resetting the device-network timeout, forwarding
        /// profile configuration, refreshing the client settings and help URL, applying policy
        /// toggles, and possibly starting an auto-update.
        /// </summary>
        private async Task HandleEntitlementTokenUpdatedAsync(Shared.Client.Tokens.AuthorizationData authorizationData)
        {
            _deviceNetworkLogic?.ResetTimeout();

            switch (_clientType)
            {
                // These client types do not take profile configuration; an admin-controlled one is
                // only logged.
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                    if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }
                    break;
                default:
                    // Headless clients, and settings marked Force, apply the configuration
                    // directly instead of waiting for the user.
                    var applyDirectly = authorizationData.ProfileSettings?.Force == true || _clientType is ClientType.Headless;
                    await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier, applyDirectly);
                    break;
            }

            // The settings and help URL come from the token provider's current authorization data,
            // not the argument; each setter pushes a state update, so this produces two pushes.
            ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
            _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

            // Policy toggles are applied only when settings exist and the process is not running
            // as a service. Not_Set leaves the local auto-SAML and auto-start choices untouched.
            if (_clientSettings != null && !_settingsManager.IsService)
            {
                if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
                {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                    _secureStorage.RemoveCredentials(_settingsManager.Profile);
                }

                if (_clientSettings.SamlAutoSignIn != Toggle.Not_Set)
                {
                    _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }

                if (_clientSettings.AutoStart != Toggle.Not_Set)
                {
                    _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                }
            }
            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");

            // A null or empty update URL means no update is offered, so nothing more happens.
            if (String.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate);
        }

        public void HandleConnectionStatusChanged()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Subscribed from the controller login API, the sites logic and the controller logic. It
        /// switches to another profile only for group members, after at least one minute since the
        /// group's first unavailability, and only when DNS still responds.
        /// </summary>
        private void HandleOnCollectiveFailoverTriggered()
        {
            if (!_statusProvider.IsProfileGroup)
            {
                // Nothing to do here, we are not a profile group member.
                return;
            }
            Log.Info("Collective failover triggered.");

            var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
            // For example, if the first failure in the group was 30 s ago, this gives 0.5, which
            // is below 1, so the failover is skipped.
            var minutesFromFirstUnavailable = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;
            var waitTime = 1; // If we fail multiple time within this minute, don't retry connecting. Let the user handle this.
            if (minutesFromFirstUnavailable < waitTime)
            {
                Log.Warn("All profiles are unavailable. Waiting until next retry.");
                return;
            }

            if (!_controllerLoginApi.IsDnsResponsive().GetAwaiter().GetResult())
            {
                Log.Info($"Looks like a local network problem, skipping failover.");
                return;
            }
            // Marks this profile as unavailable and enables auto-login, so the refreshed selection
            // can sign in to another member without the user.
            UnavailableAt = DateTimeOffset.UtcNow;
            _statusProvider.ShouldAutoLogin = true;
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        }

        /// <summary>
        /// The queued state is applied before state processing, so a Logout since the last tick
        /// takes effect now. An InvalidOperationException disposes the controller and login logics,
        /// and the tick still goes on to the idle check.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            await UpdateToQueuedStateAsync();
            try
            {
                await _internalState.ProcessAsync(currentTime);
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"InvalidOperationException in Session Process: {e.Message}");
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }
            await EvaluateIdleTimeoutAsync(_platformTools.UserSecondsIdle, currentTime);
        }

        /// <summary>
        /// Code 402 on the first pending login action is treated as an expired license.
        /// </summary>
        public bool IsLicenseExpiredErrorMessage()
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

            return action?.ErrorMessage?.Code == 402;
        }

        public void ClearLoginErrorMessage()
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
            if (action == null) return;

            action.RemoveErrorMessage();
        }

        /// <summary>
        /// Builds the sub-logics for the state being entered. For LoggedInState the order matters:
        /// the site status provider comes first because the network, VPN driver and controller
        /// logics take it, and the user-action logic must exist before the sites, client-app and
        /// controller logics that use it.
        /// </summary>
        public async Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            switch (internalState)
            {
                case LoggingInState:

                    // The lambda reads ShouldAutoLogin each time it is called, so later changes by
                    // failover or disconnect are seen by the login logic.
                    _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin, _clientType == ClientType.Sso);
                    break;

                case LoggedInState:

                    _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);

                    _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                    _deviceNetworkLogic.Initialize();
                    _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume += HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                    _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                    _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;

                    // Resets the activity time so that network idle time is not measured from
                    // before this connection.
                    lock (_networkActivityLock)
                    {
                        _lastNetworkActivity = DateTimeOffset.UtcNow;
                    }
                    _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                    // Messages of the day already confirmed for the same host and text are dropped
                    // before the buffered consumables are flushed.
                    _loginData.Consumables.RemoveAll(consumable => consumable is MotdConsumable motd && _settingsManager.IsConfirmedMessageOfTheDay(motd.Host, motd.Message));
                    await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);
                    if (_statusProvider.SetupLogic.IsFallbackMember(Profile))
                    {
                        // A fallback member is offered a reconnect to the group's first member,
                        // taken as index 0 of the member list.
                        await _userActionLifeCycleLogic.ConsumeAsync(new ReconnectFallbackProfileConsumable(_statusProvider.SetupLogic.Setup.Members(Profile.Group)[0].Name));
                    }

                    _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                    _sitesLogic.OnAllSitesUnavailable += HandleOnCollectiveFailoverTriggered;

                    _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
                    _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                    _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
                    _controllerLogic.OnLogout += Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
                    // Site config is loaded only after every sub-logic exists and is subscribed.
                    _siteStatusProvider.UpdateSiteConfig();
                    break;
            }
        }

        /// <summary>
        /// Tears down in two steps. Leaving LoggedInState removes the controller and user-action
        /// logics and detaches the idle callback. Leaving DisconnectingState removes the network,
        /// VPN driver, site status, sites and client-app logics.
        /// </summary>
        public void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic?.Dispose();
                    _loginLogic = null;
                    break;

                case LoggedInState:
                    _controllerLogic.OnLogout -= Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                    _controllerLogic.Dispose();
                    _controllerLogic = null;

                    _userActionLifeCycleLogic.Dispose();
                    _userActionLifeCycleLogic = null;

                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    break;

                case DisconnectingState:
                    _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                    _deviceNetworkLogic.Dispose();
                    _deviceNetworkLogic = null;

                    _vpnDriverLogic.Dispose();
                    _vpnDriverLogic = null;

                    _siteStatusProvider.Dispose();
                    _siteStatusProvider = null;

                    _sitesLogic.OnAllSitesUnavailable -= HandleOnCollectiveFailoverTriggered;
                    _sitesLogic.Dispose();
                    _sitesLogic = null;

                    _clientAppLogic!.Dispose();
                    _clientAppLogic = null;
                    break;
            }
        }

        /// <summary>
        /// Writes the entitlement contracts as indented JSON to entitlements.json in the given
        /// directory, replacing any earlier file, then lets the VPN driver log its own details.
        /// </summary>
        public void LogExtraInfo(string systemTempDir)
        {
            string serialized = Serializer.ToJson(SessionDetailsHandler.GetEntitlementsContracts(), Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json") , serialized);
            _vpnDriverLogic?.LogExtraInfo();
        }

        /// <summary>
        /// Runs one connected-phase pass unless the platform says not to run. Device network
        /// processing happens even while suspended, so suspend and resume events are still raised.
        /// After that the order is user actions, controller, VPN driver, site synchronization,
        /// client apps, and finally site publication.
        /// </summary>
        internal async Task ProcessSubLogicAsync(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _deviceNetworkLogic.Process(currentTime);

            if (IsSuspended) {
                return;
            }

            await _userActionLifeCycleLogic.ProcessAsync();

            await _controllerLogic.ProcessAsync(currentTime);

            ProcessVpnDriver(currentTime);

            // The change flag tells the sites logic whether the provider has a new site set since
            // the last read.
            var hasChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
            _sitesLogic.SynchronizeSites(sites, hasChanged, currentTime);
            await _clientAppLogic.ProcessAsync();

            UpdateAvailableSites();
        }

        /// <summary>
        /// An incompatible driver API is only logged and the session continues; a malfunction
        /// queues a logout that keeps the credentials and carries the driver's message with code 0.
        /// </summary>
        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible TUN driver detected. Details: {e.Message}");
            }
            catch (VpnDriverMalfunctionException e)
            {
                Log.Error($"Error in TUN driver. Error: {e.Message}");
                // For now, a full logout of the app is the only thing we can do in this scenario.
                Logout(false, new ErrorMessage(e.Message, 0));
            }
        }

        /// <summary>
        /// Passes the pending logout message and credential flag to the login logic; the message is
        /// cleared after this pass, so it is shown only once.
        /// </summary>
        internal async Task ProcessLoggingInAsync(Time currentTime)
        {
            var loginFinished = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);

            _logoutErrorMessage = null;
            if (!loginFinished)
            {
                return;
            }

            Log.Debug("Login finished.");
            // On success it enters LoggedInState with the configured connecting timeout and runs a
            // full connected pass in the same tick, processing the network and VPN driver before
            // that pass as well.
            await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
            _deviceNetworkLogic?.Process(currentTime);
            ProcessVpnDriver(currentTime);
            await ProcessSubLogicAsync(currentTime);
        }

        /// <summary>
        /// Optionally wipes stored login data, cleans up tokens and UI state, reloads profile
        /// configuration from disk, and returns to LoggingInState. It then disables auto-login and
        /// asks the setup logic to pick a profile again with every unavailability mark cleared.
        /// </summary>
        internal async Task ProcessDisconnectingAsync()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();
                (Profile.IdentityProvider as CertificateProvider)?.SecureCertificate?.RemoveCertificatePin();
            }
            Logout();

            // Carries the controller's keep-me-signed-in policy into the next login; it is null
            // when no controller settings arrived.
            _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();
            _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

            await UpdateInternalStateAsync(new LoggingInState(this));

            _statusProvider.ShouldAutoLogin = false;

            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
            Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        /// <summary>
        /// The queued state is cleared after the attempt, whether or not the transition was
        /// accepted.
        /// </summary>
        private async Task UpdateToQueuedStateAsync()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
            await UpdateInternalStateAsync(_queuedState);
            _queuedState = null;
        }

        /// <summary>
        /// The current state decides whether to allow the change; when it refuses, _internalState
        /// is left as it is. The log line runs before the assignment so that it can show the
        /// previous state.
        /// </summary>
        private async Task UpdateInternalStateAsync(SessionLogicState newState)
        {
            if (!await _internalState.DoTransitionAsync(newState))
            {
                return;
            }

            Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
            _internalState = newState;
        }

        /// <summary>
        /// The description comes from the site's entitlement token; when there is no token, the
        /// description is null and the count is 0.
        /// </summary>
        private void UpdateSiteDetails(Site site)
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);

            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        }

        /// <summary>
        /// Returned by GetConnectedSites, which passes through the sites logic's answer.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None = 0,
            Partially = 1,
            All = 2,
        }
    }
}
