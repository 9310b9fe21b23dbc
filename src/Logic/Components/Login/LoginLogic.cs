using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The UI's answer to a login action: credentials (or the stored ones), the code of an on-boarding
/// MFA action, or a cancel.
/// </summary>
public record LoginAnswer
{
    public string? UserName { get; init; }
    public string? Password { get; init; }
    public bool RememberMe { get; init; }
    public bool UseStoredCredentials { get; init; }
    public string? Code { get; init; }
    public bool Cancel { get; init; }
    /// <summary>The UI instance that starts an external sign-in, and whether it switches the user.</summary>
    public Guid? LiveAppInstance { get; init; }
    public bool SwitchUser { get; init; }
}

/// <summary>
/// The Consumable of the login action and of the on-boarding MFA action: the UI answers them
/// through it, and the login logic takes the latest answer on its next pass.
/// </summary>
public class LoginRequest : IConsumable
{
    private LoginAnswer? _answer;

    public void Answer(LoginAnswer answer) => Interlocked.Exchange(ref _answer, answer);

    internal LoginAnswer? Take() => Interlocked.Exchange(ref _answer, null);

    internal bool CancelPending => Volatile.Read(ref _answer)?.Cancel == true;
}

/// <summary>
/// Signs in to the profile's controller: shows a login action for its identity provider, signs in
/// with what the UI answers (or with the stored credentials at once when auto-login is on), turns
/// an on-boarding OTP requirement into an MFA action, and shows every failure on the action.
/// </summary>
public class LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso, Profile profile,
    StatusProvider statusProvider, AppConfiguration appConfig, ControllerLoginApi controllerLoginApi) : IDisposable
{
    public const string MfaKind = "loginMfa";

    private readonly LoginRequest _request = new();
    private ConsumerAction? _action;
    private bool _autoLoginTried;
    private (Credentials Credentials, bool RememberMe)? _toRemember;

    /// <summary>
    /// True once signed in. The error (of the sign-out that led here) is shown on the login action.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage? errorMessage, bool removeCredentials, Time currentTime)
    {
        if (_action == null)
        {
            try
            {
                InitializeController();
            }
            catch (ErrorMessageException e)
            {
                errorMessage ??= new ErrorMessage(e.Message, e.Code);
            }
            catch (Exception e) when (e is not InvalidOperationException)
            {
                Log.Warn($"Identity provider of {profile.ToLogString()} not known yet: {e.Message}");
            }

            if (removeCredentials)
            {
                loginData.IdentityProvider.ForgetSecrets();
            }

            ShowLoginAction(errorMessage);
        }
        else if (errorMessage != null)
        {
            ShowError(errorMessage);
        }

        var answer = _request.Take() ?? AutoLoginAnswer();
        if (answer == null)
        {
            return false;
        }

        if (answer.Cancel)
        {
            // A new action: no sign-in URL, PIN request or chosen certificate outlives the cancel.
            (loginData.IdentityProvider as CertificateProvider)?.Select(null);
            ShowLoginAction(null);
            return false;
        }

        try
        {
            if (_action.Kind == MfaKind)
            {
                var otp = await OtpAnswer.ForAnswerAsync(answer.Code ?? "", _action, loginData, controllerLoginApi.InitializeOnBoardingOtpSeed);
                if (otp == null)
                {
                    statusProvider.SendCurrentState();
                    return false;
                }

                await controllerLoginApi.LoginWithOnBoardingOtpAsync(loginData, otp, () => _request.CancelPending);
                RememberCredentials();
            }
            else if (!await SignInAsync(answer))
            {
                return false;
            }
        }
        catch (ErrorMessageException e)
        {
            ShowError(new ErrorMessage(e.Message, e.Code));
            return false;
        }
        catch (Exception e) when (e is not InvalidOperationException)
        {
            Log.Error($"Sign-in to {profile.ToLogString()} failed: {e}");
            ShowError(new ErrorMessage(DisplayMessages.LoginFailed, 0));
            return false;
        }

        Log.Info($"Signed in to {profile.ToLogString()}");
        Replace(null);
        return true;
    }

    public void Dispose() => Replace(null);

    private string? CredentialsKey => appConfig.SettingsManager.Profile;

    private Credentials? StoredCredentials => CredentialsKey == null ? null : appConfig.SecureStorage.FetchCredentials(CredentialsKey);

    /// <summary>
    /// With AutoSaml the first pass starts the external sign-in. With auto-login (or single sign-on)
    /// it signs in without the user when the stored credentials, or the secrets the identity provider
    /// still holds, suffice.
    /// </summary>
    private LoginAnswer? AutoLoginAnswer()
    {
        if (_autoLoginTried || _action?.Kind == MfaKind)
        {
            return null;
        }

        if (loginData.IdentityProvider is SamlProvider { RequireUiAction: true } && statusProvider.AppSettings.AutoSaml)
        {
            _autoLoginTried = true;
            return new LoginAnswer { LiveAppInstance = Guid.Empty };
        }

        if (!(shouldAutoLogin() || isSso))
        {
            return null;
        }

        _autoLoginTried = true;
        if (StoredCredentials is { } stored && !stored.IsNullOrEmpty())
        {
            return new LoginAnswer { UseStoredCredentials = true };
        }

        return loginData.IdentityProvider.RequireUiAction ? null : new LoginAnswer();
    }

    private async Task<bool> SignInAsync(LoginAnswer answer)
    {
        InitializeController();
        if (_action is LoginAction shown && shown.IdentityProviderKind != LoginAction.KindOf(loginData.IdentityProvider))
        {
            ShowLoginAction(null);
            return false;
        }

        if (!PrepareProvider(answer))
        {
            return false;
        }

        var credentials = loginData.IdentityProvider is not CredentialsProvider ? null : answer.UseStoredCredentials
            ? StoredCredentials
            : answer.Password == null ? null : new Credentials { UserName = answer.UserName, Password = answer.Password };
        if (answer.UseStoredCredentials && (credentials == null || credentials.IsNullOrEmpty()))
        {
            ShowError(new ErrorMessage(DisplayMessages.LoginFailed, 0));
            return false;
        }

        if (credentials != null && loginData.IdentityProvider is CredentialsProvider provider)
        {
            provider.UserName = credentials.UserName ?? "";
            provider.Password = credentials.Password;
            provider.RememberMe = answer.RememberMe || answer.UseStoredCredentials;
        }

        _toRemember = credentials != null && !answer.UseStoredCredentials ? (credentials, answer.RememberMe) : null;
        try
        {
            await controllerLoginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
        }
        catch (OnBoardingOtpException e)
        {
            Log.Info($"On-boarding of '{e.Username}' needs a one-time password");
            loginData.OnBoardingOtpSeed = controllerLoginApi.InitializeOnBoardingOtpSeed();
            Replace(new ConsumerAction(MfaKind) { Message = OtpAnswer.Describe(e.OtpMessage, loginData.OnBoardingOtpSeed), Consumable = _request });
            return false;
        }

        RememberCredentials();
        return true;
    }

    /// <summary>Asks the controller for the identity provider, so that the login action asks for what it needs.</summary>
    private void InitializeController()
    {
        if (controllerLoginApi.IsControllerInitialized())
        {
            return;
        }

        controllerLoginApi.InitializeController(loginData.ControllerUrl, profile.CaFingerprint, loginData.IdentityProvider.Name, null,
            out var identityProvider, out _, out _);
        (identityProvider as SamlProvider)?.UseStorage(appConfig.SecureStorage);
        if (identityProvider is CertificateProvider certificate)
        {
            certificate.PinCaching = () => statusProvider.AppSettings.PinCaching;
        }

        loginData.IdentityProvider = profile.IdentityProvider = identityProvider;
    }

    /// <summary>
    /// Takes an external or certificate sign-in a step on: starts the browser step, chooses the
    /// certificate (the answer's user name is its thumbprint), takes the PIN (its password). True
    /// when the provider can sign in.
    /// </summary>
    private bool PrepareProvider(LoginAnswer answer)
    {
        switch (loginData.IdentityProvider)
        {
            case SamlProvider saml when answer.LiveAppInstance != null || saml.RequireUiAction:
                StartExternalSignIn(saml, answer.LiveAppInstance ?? Guid.Empty, answer.SwitchUser);
                return false;
            case CertificateProvider certificate:
                if (!string.IsNullOrEmpty(answer.UserName))
                {
                    certificate.Select(appConfig.CertificateStore?.Find(answer.UserName) ?? throw new ErrorMessageException(DisplayMessages.CertificateNotFound));
                }

                try
                {
                    if (!string.IsNullOrEmpty(answer.Password) && certificate.SecureCertificate != null)
                    {
                        certificate.EnterPin(answer.Password);
                    }
                }
                catch (CryptographicException)
                {
                    throw new ErrorMessageException(DisplayMessages.WrongPin);
                }
                finally
                {
                    _action!.PinRequired = certificate.PinRequired;
                    statusProvider.SendCurrentState();
                }

                return certificate.SecureCertificate != null && !certificate.PinRequired;
            default:
                return true;
        }
    }

    /// <summary>Shows the sign-in URL for the UI instance to open; the provider's callback signs in on the next pass.</summary>
    private void StartExternalSignIn(SamlProvider saml, Guid liveAppInstance, bool switchUser)
    {
        if (switchUser)
        {
            appConfig.PlatformTools.ClearCookies();
        }

        _action!.ExternalSignIn = new ExternalSignIn(saml.StartSignIn(switchUser), liveAppInstance, url =>
        {
            if (!saml.AcceptCallback(url))
            {
                return false;
            }

            _request.Answer(new LoginAnswer());
            return true;
        });
        statusProvider.SendCurrentState();
    }

    /// <summary>
    /// The controller's keep-me-signed-in policy wins over the user's remember-me and the app's
    /// keep-credentials setting.
    /// </summary>
    private void RememberCredentials()
    {
        if (CredentialsKey == null || _toRemember is not { } remember)
        {
            return;
        }

        var keep = loginData.ForceKeepMeSignedIn switch
        {
            Toggle.Enabled => true,
            Toggle.Disabled => false,
            _ => remember.RememberMe || statusProvider.AppSettings.KeepCredentials
        };
        if (keep)
        {
            appConfig.SecureStorage.StoreCredentials(remember.Credentials, CredentialsKey);
        }
        else
        {
            appConfig.SecureStorage.RemoveCredentials(CredentialsKey);
        }
    }

    private void ShowLoginAction(ErrorMessage? errorMessage)
    {
        var provider = loginData.IdentityProvider;
        var stored = StoredCredentials;
        var kind = LoginAction.KindOf(provider);
        Replace(new LoginAction(kind, provider.Name)
        {
            CertificateStore = kind == IdentityProviderKind.Certificate ? appConfig.CertificateStore : null,
            UserName = stored?.UserName ?? provider.UserName,
            HasStoredCredentials = stored != null && !stored.IsNullOrEmpty(),
            Consumable = _request,
            ErrorMessage = errorMessage
        });
    }

    private void ShowError(ErrorMessage errorMessage)
    {
        Log.Warn($"Sign-in to {profile.ToLogString()}: {errorMessage}");
        _action!.ErrorMessage = errorMessage;
        statusProvider.SendCurrentState();
    }

    private void Replace(ConsumerAction? action)
    {
        var previous = _action;
        _action = action;
        if (previous != null)
        {
            statusProvider.RemovePendingConsumerActions(a => a == previous);
        }

        if (action != null)
        {
            statusProvider.AddPendingConsumerAction(action);
        }
    }
}
