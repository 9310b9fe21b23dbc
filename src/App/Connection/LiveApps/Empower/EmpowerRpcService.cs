/*
 * Receives RPC calls from the UI and turns most of them into a contract object wrapped in a
 * matching contract-logic object, which is handed to
 * EmpowerIncomingContractLogic.ContractResponse; whatever that returns goes back to the caller as
 * the RPC result. A few calls skip the contract step: lifecycle calls go straight to dedicated
 * methods on the incoming logic, and settings-style calls go to the StatusProvider inherited from
 * EmpowerRpcServiceHandshake. Calls limited to desktop clients first pass through NotAllowedOnWeb,
 * which throws for a web instance before any contract is built. The isWeb flag and the live-app
 * instance id are fixed at construction and shared by every call.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/**
 * EmpowerRpcService holds the logic for the RPC calls that the UI can call.
 */
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class EmpowerRpcService(
    StatusProvider statusProvider,
    EmpowerIncomingContractLogic incomingContractLogic,
    bool isWeb,
    Guid liveAppInstance
) : EmpowerRpcServiceHandshake(statusProvider)
{
    /// <summary>
    /// Dispatcher for every contract-based call; the same instance receives all requests made on
    /// this service.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic = incomingContractLogic;
    /// <summary>
    /// Read only by NotAllowedOnWeb; when true, each guarded method throws instead of running.
    /// </summary>
    private readonly bool isWeb = isWeb;
    /// <summary>
    /// Identifies this live-app instance to SAML logins, so loginSaml and switchUserExternal both
    /// carry it in their contract.
    /// </summary>
    private readonly Guid liveAppInstance = liveAppInstance;

    /// <summary>
    /// Hands the UI's start-up parameters to StatusProvider.Ready first and only then, for web
    /// client types, clears any login error. Any result from that clearing call is discarded
    /// because this method returns nothing. With no arguments, auto-login is on and no stored
    /// settings blob is passed.
    /// </summary>
    public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(
            new ReadyParams
            {
                AutoLogin = autoLogin,
                StoredSettingsBlob = storedSettingsBlob
            }
        );

        // The web check here reads the client type from AppSettings rather than the isWeb
        // constructor flag, so the two sources can decide differently.
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }
    }

    public object setProfile(string profile)
    {
        // The profile name is written to the debug log as it is; a null name concatenates as an
        // empty string.
        Log.Debug("setProfile to '" + profile + "'");
        return incomingContractLogic.ContractResponse(new SetProfileContractLogic(
                 new SetProfileContract
                 {
                     Profile = profile
                 }
             )
        );
    }

    public object removeProfile(string profile)
    {
        Log.Debug("removeProfile '" + profile + "'");
        // Checked after logging, so a rejected web call still leaves its debug line, but no
        // contract logic is built or run.
        NotAllowedOnWeb();

        // Reuses SetProfileContract as the payload; which operation runs depends only on the logic
        // class, RemoveProfileContractLogic here.
        return incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(
                 new SetProfileContract
                 {
                     Profile = profile
                 }
             )
        );
    }

    public object setAutoStart(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        // Auto-start is desktop-only, so web clients get the "Not allowed" error rather than a
        // changed setting.
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse(
            new SetAutoStartContractLogic(
                new SetAutoStartContract
                {
                    AutoStart = autoStart
                }
            )
        );
    }

    /// <summary>
    /// Unlike setAutoStart, no web guard applies, so web and desktop clients can both change this
    /// flag.
    /// </summary>
    public object setAutoSaml(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return incomingContractLogic.ContractResponse(
            new SetAutoSamlContractLogic(
                new SetAutoSamlContract
                {
                    AutoSaml = autoSaml
                }
            )
        );
    }

    /// <summary>
    /// The RPC argument is named enabled but is stored in the contract's KeepCredentials field.
    /// </summary>
    public object setKeepCredentials(bool enabled)
    {
        Log.Debug($"SetKeepCredentials to '{enabled}'");
        return incomingContractLogic.ContractResponse(
            new SetKeepCredentialsContractLogic(
                new SetKeepCredentialsContract
                {
                    KeepCredentials = enabled
                }
            )
        );
    }

    public object setPinCaching(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        // Pin caching is refused for web clients before the contract is built.
        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse(
            new SetPinCachingContractLogic(
                new SetPinCachingContract
                {
                    PinCaching = pinCaching
                }
            )
        );
    }

    /// <summary>
    /// The optional argument is never read; it only allows the call to arrive with one argument or
    /// none. The same pattern recurs in every method below that takes an unnamed string.
    /// </summary>
    public object verifyUserApproval(string? _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return incomingContractLogic.ContractResponse(
            new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())
        );
    }

    /// <summary>
    /// Sends the URL through the same SetMimeUrlContractLogic as setMimeUrl, but leaves AutoLogin
    /// at whatever default UrlContract has.
    /// </summary>
    public object setProvidedUrl(string url)
    {
        Log.Debug("SetProvidedUrl with '" + url + "'");
        NotAllowedOnWeb();

        return incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(
                 new UrlContract
                 {
                     Url = url
                 }
             )
        );
    }

    /// <summary>
    /// Builds the same UrlContract as setProvidedUrl but runs ValidateUrlContractLogic, so the URL
    /// is checked instead of stored.
    /// </summary>
    public object validateUrl(string url)
    {
        Log.Debug("ValidateUrl with '" + url + "'");

        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(
                 new UrlContract
                 {
                     Url = url
                 }
             )
        );
    }

    /// <summary>
    /// Same route as setProvidedUrl with the caller's AutoLogin flag set explicitly; both are
    /// refused on web.
    /// </summary>
    public object setMimeUrl(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");

        NotAllowedOnWeb();
        return incomingContractLogic.ContractResponse(
            new SetMimeUrlContractLogic(
                new UrlContract()
                {
                    Url = url,
                    AutoLogin = autoLogin
                }
            )
        );
    }

    public object setLocale(string locale)
    {
        Log.Debug("setLocale to '" + locale + "'");
        return incomingContractLogic.ContractResponse(new SetLocaleContractLogic(
                 new SetLocaleContract
                 {
                     Locale = locale
                 }
             )
        );
    }

    /// <summary>
    /// Only the username reaches the log; the password travels in the contract alone. The crypto
    /// key from AppSettings is passed to the logic next to the contract, and both flags default to
    /// false when the caller omits them.
    /// </summary>
    public object loginCredentials(string username, string password, bool rememberMe = false,
        bool useStoredCredentials = false)
    {
        Log.Debug("LoginCredentials with username '" + username + "'");
        return incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(
                new LoginCredentialsContract
                {
                    Username = username,
                    Password = password,
                    RememberMe = rememberMe,
                    UseStoredCredentials = useStoredCredentials
                },
                StatusProvider.AppSettings.CryptoKey
            )
        );
    }

    /// <summary>
    /// Starts a SAML login tagged with this instance's id; SwitchUser is not set here.
    /// </summary>
    public object loginSaml(string? _ = null)
    {
        Log.Debug("LoginSaml");
        return incomingContractLogic.ContractResponse(
            new LoginSamlContractLogic(new LoginSamlContract()
            {
                LiveAppInstance = liveAppInstance
            })
        );
    }

    /// <summary>
    /// Runs the same LoginSamlContractLogic as loginSaml; the only difference is SwitchUser = true.
    /// </summary>
    public object switchUserExternal(string? _ = null)
    {
        Log.Debug("SwitchUserExternal");
        return incomingContractLogic.ContractResponse(
            new LoginSamlContractLogic(new LoginSamlContract()
            {
                SwitchUser = true,
                LiveAppInstance = liveAppInstance
            })
        );
    }

    /// <summary>
    /// Starts a certificate login by thumbprint; the PIN is supplied later through
    /// loginCertificatePin.
    /// </summary>
    public object loginCertificate(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return incomingContractLogic.ContractResponse(
            new LoginCertificateContractLogic(new LoginCertificateContract()
            {
                Thumbprint = thumbprint
            })
        );
    }

    /// <summary>
    /// Shares LoginCertificatePinContractLogic with loginCertificatePinCancel: this call fills Pin,
    /// the cancel call sets CancelPin instead, and the logic tells them apart by those fields.
    /// </summary>
    public object loginCertificatePin(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(
            new LoginCertificateContract()
            {
                Pin = pin
            })
        );
    }

    public object loginCertificatePinCancel(string? _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        return incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(
            new LoginCertificateContract()
            {
                CancelPin = true
            })
        );
    }

    /// <summary>
    /// Uses LoginCertificateContract with only Refresh set, handled by its own refresh logic.
    /// </summary>
    public object loginCertificateRefresh(string? _ = null)
    {
        Log.Debug("loginCertificateRefresh");
        return incomingContractLogic.ContractResponse(
            new LoginCertificateRefreshLogic(new LoginCertificateContract()
            {
                Refresh = true
            })
        );
    }

    public object loginMfaCode(string pin)
    {
        Log.Debug("LoginMfaCode");
        return incomingContractLogic.ContractResponse(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract()
            {
                Pin = pin
            })
        );
    }

    /// <summary>
    /// Carries no data, so an EmptyContract is enough; the FIDO2 PIN follows through
    /// loginMfaFido2Pin.
    /// </summary>
    public object loginMfaFido2(string? _ = null)
    {
        Log.Debug("LoginMfaFido2");
        return incomingContractLogic.ContractResponse(
            new LoginMfaFido2ContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Reuses LoginMfaCodeContract to carry the FIDO2 PIN, but routes it to the FIDO2 PIN logic.
    /// </summary>
    public object loginMfaFido2Pin(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return incomingContractLogic.ContractResponse(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract()
            {
                Pin = pin
            })
        );
    }

    public object loginMfaPush(string? _ = null)
    {
        Log.Debug("LoginMfaPush");
        return incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Same operation that ready triggers for web clients, here available on demand and its result
    /// returned.
    /// </summary>
    public object removeLoginError(string? _ = null)
    {
        Log.Debug("removeLoginError");
        return incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
    }

    public object abortProfileSelection(string? _ = null)
    {
        Log.Debug("AbortProfileSelection");
        return incomingContractLogic.ContractResponse(new AbortProfileSelectionContractLogic(new EmptyContract()));
    }

    public object cancelAutoLogin(string? _ = null)
    {
        Log.Debug("CancelAutoLogin");
        return incomingContractLogic.ContractResponse(new CancelAutoLoginContractLogic(new EmptyContract()));
    }

    public object cancelLogin(string? _ = null)
    {
        Log.Debug("CancelLogin");
        return incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Calls Logout on the incoming logic directly, without a contract, and returns no result.
    /// </summary>
    public void logout(string? _ = null)
    {
        Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// The web guard throws inside an async method, so a rejected call yields a faulted Task and
    /// SuspendAsync is never awaited.
    /// </summary>
    public async Task suspendAsync(string? _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync();
    }

    /// <summary>
    /// Desktop-only; goes straight to Resume with no contract.
    /// </summary>
    public void resume(string? _ = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info rather than Debug, before the web guard, so even a refused quit is recorded.
    /// Desktop clients then trigger Shutdown.
    /// </summary>
    public void quit(string? _ = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// Replies to a message of the day by its id; the id also goes to the debug log.
    /// </summary>
    public object respondMotd(string id)
    {
        Log.Debug("respondMotd with id: " + id);
        return incomingContractLogic.ContractResponse(
            new RespondMotdContractLogic(new MessageOfTheDayContract
            {
                Id = id
            })
        );
    }

    public object respondUnsupportedShortcut(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             ));
    }

    /// <summary>
    /// Activation and deactivation share UserActionContract; only the logic class decides which one
    /// happens.
    /// </summary>
    public object activateUserAction(string id)
    {
        Log.Debug("activateUserAction with id: " + id);
        return incomingContractLogic.ContractResponse(
            new ActivateActionContractLogic(new UserActionContract
                {
                    Id = id
                }
            )
        );
    }

    public object deactivateUserAction(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id);
        return incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(
                 new UserActionContract
                 {
                     Id = id
                 }
             ));
    }

    public object respondMessage(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return incomingContractLogic.ContractResponse(
            new RespondMessageContractLogic(new RespondGenericContract
            {
                Id = id
            })
        );
    }

    /// <summary>
    /// Both the id and the free-text reason are written to the debug log.
    /// </summary>
    public object respondReason(string id, string reason)
    {
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return incomingContractLogic.ContractResponse(
            new RespondReasonContractLogic(new RespondReasonContract
                {
                    Id = id,
                    Reason = reason
                }
            )
        );
    }

    /// <summary>
    /// Password may be null and is passed on unchanged; only the id is logged.
    /// </summary>
    public object respondRenewCredentials(string id, string? password)
    {
        Log.Debug("RespondRenewCredentials with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(
                 new RespondCredentialsContract
                 {
                     Id = id,
                     Password = password
                 }
             )
        );
    }

    public object respondRenewCertificate(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// Carries the PIN in RespondCertificatePinContract; the log line shows the id only.
    /// </summary>
    public object respondRenewCertificatePin(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondRenewCertificatePinContractLogic(
                 new RespondCertificatePinContract
                 {
                     Id = id,
                     Pin = pin
                 }
             )
        );
    }

    public object respondRenewExternal(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondRenewExternalContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// Only the id is logged; the PIN goes straight into RespondMfaContract.
    /// </summary>
    public object respondMfaCode(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondMfaContractLogic(
                 new RespondMfaContract
                 {
                     Id = id,
                     Pin = pin
                 }
             )
        );
    }

    public object respondMfaFido2(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// Same contract type as respondMfaCode, but the FIDO2 PIN logic handles it.
    /// </summary>
    public object respondMfaFido2Pin(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(
                 new RespondMfaContract
                 {
                     Id = id,
                     Pin = pin
                 }
             )
        );
    }

    /// <summary>
    /// Unlike the other MFA responses, the push reply is wrapped in UserActionContract.
    /// </summary>
    public object respondMfaPush(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        return incomingContractLogic.ContractResponse(
            new RespondMfaPushContractLogic(new UserActionContract
                {
                    Id = id
                }
            )
        );
    }

    public object respondEnterPassword(string id, string? password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(
                 new RespondCredentialsContract
                 {
                     Id = id,
                     Password = password
                 }
             )
        );
    }

    /// <summary>
    /// Overloaded by argument count: a call with only an id reaches this method, while a call with
    /// an id and a PIN reaches the overload below, which runs the PIN variant of the logic.
    /// </summary>
    public object respondEnterPasswordCertificate(string id)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// Both overloads write the same debug text, so the log does not show which one ran.
    /// </summary>
    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificatePinContractLogic(
                 new RespondCertificatePinContract
                 {
                     Id = id,
                     Pin = pin
                 }
             )
        );
    }

    public object respondEnterPasswordExternal(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return incomingContractLogic.ContractResponse(new RespondEnterPasswordExternalContractLogic(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// Accepting and cancelling the fallback-profile reconnect share the same contract; only the
    /// logic class differs.
    /// </summary>
    public object respondReconnectFallbackProfile(string id)
    {
        Log.Debug("respondReconnectFallbackProfile with id: " + id);
        return incomingContractLogic.ContractResponse(
            new RespondReconnectFallbackProfile(new RespondGenericContract
                {
                    Id = id
                }
            )
        );
    }

    public object respondCancelReconnectFallbackProfile(string id)
    {
        Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
        return incomingContractLogic.ContractResponse(new RespondCancelReconnectFallbackProfile(
                 new RespondGenericContract
                 {
                     Id = id
                 }
             )
        );
    }

    public object respondClientUpdate(string id)
    {
        Log.Debug("respondClientUpdate with id: " + id);
        return incomingContractLogic.ContractResponse(
            new RespondClientUpdateContractLogic(new RespondGenericContract
                {
                    Id = id
                }
            )
        );
    }

    /// <summary>
    /// The log line omits the id, unlike most other respond methods.
    /// </summary>
    public object respondProfileConfigurationUpdate(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return incomingContractLogic.ContractResponse(new RespondProfileConfigurationUpdateContractLogic(
                 new RespondGenericContract()
                 {
                     Id = id
                 }
             )
        );
    }

    /// <summary>
    /// The log text says respondUserActionBack though the RPC name is triggerUserActionBack.
    /// </summary>
    public object triggerUserActionBack(string id)
    {
        Log.Debug("respondUserActionBack");
        return incomingContractLogic.ContractResponse(
            new RespondUserActionBackLogic(new RespondGenericContract()
                {
                    Id = id
                }
            )
        );
    }

    public object appTriggered(string id)
    {
        Log.Debug("appTriggered with id: " + id);
        return incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract
            {
                Id = id
            }
        ));
    }

    /// <summary>
    /// The id is optional; when omitted, null goes into the contract and the log line ends after
    /// the colon.
    /// </summary>
    public object appCancelled(string? id = null)
    {
        Log.Debug("respondAppCancelled with id: " + id);
        return incomingContractLogic.ContractResponse(new AppCancelledContractLogic(new AppCancelledContract
            {
                Id = id
            }
        ));
    }

    /// <summary>
    /// Returns the string from StatusProvider.SaveLogs directly, not through contract logic.
    /// </summary>
    public string saveLogs(string? _ = null)
    {
        Log.Debug("saveLogs");
        return StatusProvider.SaveLogs();
    }

    public object getEntitlements(string? _ = null)
    {
        Log.Debug("getEntitlements");
        return incomingContractLogic.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Browser and host may be null and are copied into the contract as given; only locale, OS and
    /// device id are logged.
    /// </summary>
    public object systemInformation(string locale, string os, string deviceId, BrowserInformation? browser,
        string? host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return incomingContractLogic.ContractResponse(new SetSystemInformationContractLogic(
                 new SetSystemInformationContract
                 {
                     Locale = locale,
                     Os = os,
                     DeviceId = deviceId,
                     Browser = browser,
                     Host = host
                 }
             )
        );
    }

    /// <summary>
    /// Only notifies StatusProvider that the banner was shown; nothing is returned.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true, so the UI can turn the intro message off but not back on through this
    /// call.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Logs a warning on every call before forwarding to StatusProvider.ReloadWebProfiles.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Returns at once for non-web instances. For web it logs a warning and throws
    /// RemoteInvocationException with message "Not allowed" and code -10, which StreamJsonRpc
    /// reports to the caller as an error response. Callers must invoke it before doing any work
    /// they want skipped.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!isWeb)
            return;

        Log.Warn("Web Client attempted an API that is not allowed.");
        throw new RemoteInvocationException("Not allowed", -10, (object?)null);
    }
}
