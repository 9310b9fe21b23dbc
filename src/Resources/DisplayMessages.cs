namespace Shared.Client.Resources;

/// <summary>Texts shown to the user.</summary>
public static class DisplayMessages
{
    public const string SessionExpired = "Your session has expired. Please sign in again.";
    public const string CredentialsExpired = "Your credentials have expired. Please sign in again.";
    public const string CredentialsNoLongerValid = "Your credentials are no longer valid.";
    public const string OneShotTryLeft = "One more try is left before you are signed out.";
    public const string FewShotTriesLeft = "A few more tries are left before you are signed out.";
    public const string NoSuchUserFound = "No such user was found.";
    public const string HardToken_PKCS11_Device_Not_Ready = "The hardware token is not ready. Please insert it and enter its PIN again.";
    public const string InternalError = "An internal error occurred.";
    public const string InvalidCertificateError = "The controller's certificate is not valid.";
    public const string ApiIncompatibleError = "This client is not compatible with the controller's version.";
    public const string NotAController = "The address does not belong to a controller.";
    public const string InvalidIdentityProvider = "The identity provider is not known to the controller.";
    public const string NoEntitlementToken = "You are not entitled to any site.";
    public const string PleaseContactYourAdministrator = "Please contact your administrator.";
    public const string ControllerConnectionError = "The controller cannot be reached.";
    public const string OnBoardingFailedError = "On-boarding failed.";
    public const string LicenseError = "The controller has no user licence left for you.";
    public const string InvalidClaimsToken = "The controller sent an invalid sign-in token.";
    public const string LoginFailed = "Sign-in failed.";
    public const string WrongPin = "The PIN is wrong.";
    public const string CertificateNotFound = "The certificate is not in the certificate store.";
    public const string MfaMethodNotSetUp = "This way of confirming the sign-in is not set up for you.";
    public const string AddOtpSecret = "Add this key to your authenticator app:";
    public const string ApprovePush = "Approve the sign-in on your phone.";
    public const string RegisterSecurityKey = "Register your security key.";
    public const string UseSecurityKey = "Confirm with your security key.";
    public const string Fido2PinWrong = "The PIN of the security key is wrong.";
    public const string Fido2KeyMissing = "No security key answered. Please insert it and try again.";
    public const string Fido2KeyUnknown = "The security key is not registered for this controller.";
}

/// <summary>The messages of one identity provider's sign-in.</summary>
public class AuthenticationDisplayMessages
{
    /// <summary>
    /// Init-only, so each identity provider can set its own text when created.
    /// </summary>
    public string AuthenticationFailed { get; init; } = "The user name or password is wrong.";
}

public static class I18NHelper
{
    /// <summary>
    /// Holds a single key; any other key comes back as the key itself.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Warning.SignOutAfterIdle"] = "You were signed out because you were idle for too long."
    };

    /// <summary>The text for a key; an unknown key is returned as is.</summary>
    public static string Localize(string key) => Texts.GetValueOrDefault(key, key);
}
