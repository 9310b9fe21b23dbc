using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns the second factor the user picked into the one-time password the controller takes for
/// the seed it issued: a push waits for the user's phone, a FIDO2 challenge is signed by the
/// security key.
/// </summary>
public static class OtpAnswer
{
    /// <summary>What a push sends when the controller does not want the password with it.</summary>
    private const string PushRequest = "push";

    /// <summary>
    /// The one-time password an MFA action's answer gives: a code as it is; an empty answer uses
    /// the second factor the controller set up, a push or the security key (for a fresh challenge);
    /// while the key waits for its PIN (PinRequired) the answer is the PIN, an empty one cancelling
    /// the attempt. None while the key waits for its PIN, nor after a cancel. The seed answered is
    /// left in the login data.
    /// </summary>
    /// <exception cref="ErrorMessageException">The second factor cannot answer (see Push and Fido2).</exception>
    public static async Task<string?> ForAnswerAsync(string answer, ConsumerAction action, LoginData loginData, Func<IOtpSeed> newSeed)
    {
        var pinAsked = action.PinRequired;
        action.PinRequired = false;
        if (!pinAsked && answer != "")
        {
            return answer;
        }

        if (pinAsked && answer == "")
        {
            Log.Info("FIDO2 attempt cancelled at the PIN.");
            return null;
        }

        if (!pinAsked && loginData.OnBoardingOtpSeed is null or FIDO2Otp)
        {
            loginData.OnBoardingOtpSeed = await Task.Run(newSeed);
        }

        if (loginData.OnBoardingOtpSeed is PushOtp)
        {
            return Push(loginData.OnBoardingOtpSeed, loginData.IdentityProvider);
        }

        var otp = Fido2(loginData.OnBoardingOtpSeed, loginData.ControllerUrl.Url.Host, pinAsked ? answer : null);
        action.PinRequired = otp == null;
        return otp;
    }

    /// <exception cref="ErrorMessageException">The controller issued no push for this user.</exception>
    public static string Push(IOtpSeed? seed, IdentityProvider provider) => seed switch
    {
        PushOtp { SendPassword: true } => (provider as CredentialsProvider)?.Password ?? "",
        PushOtp => PushRequest,
        _ => throw new ErrorMessageException(DisplayMessages.MfaMethodNotSetUp)
    };

    /// <summary>
    /// The key's new credential (registration flow) or its assertion, signed for the relying party
    /// (the controller's host); null when the key wants its PIN and none was given.
    /// </summary>
    /// <exception cref="ErrorMessageException">No FIDO2 challenge, no key, a wrong PIN or no credential of the key for this controller.</exception>
    public static string? Fido2(IOtpSeed? seed, string relyingParty, string? pin)
    {
        if (seed is not FIDO2Otp { Challenge: { } challenge } fido2)
        {
            throw new ErrorMessageException(DisplayMessages.MfaMethodNotSetUp);
        }

        string? publicKey = null;
        var result = fido2.IsRegistrationFlow
            ? Fido2Wrapper.shim_fido2_make_credential(relyingParty, challenge, pin, out var credentialId, out publicKey, out var signature)
            : Fido2Wrapper.shim_fido2_get_assertion(relyingParty, challenge, pin, out credentialId, out signature);
        Log.Info($"Security key answered the FIDO2 {(fido2.IsRegistrationFlow ? "registration" : "challenge")}: {result}.");
        return result switch
        {
            Fido2Wrapper.Fido2Result.Ok => new Fido2Answer(credentialId, publicKey, signature).ToJson(),
            Fido2Wrapper.Fido2Result.PinRequired when string.IsNullOrEmpty(pin) => null,
            Fido2Wrapper.Fido2Result.PinInvalid or Fido2Wrapper.Fido2Result.PinRequired => throw new ErrorMessageException(DisplayMessages.Fido2PinWrong),
            Fido2Wrapper.Fido2Result.NoCredentials => throw new ErrorMessageException(DisplayMessages.Fido2KeyUnknown),
            _ => throw new ErrorMessageException(DisplayMessages.Fido2KeyMissing)
        };
    }

    /// <summary>The controller's message with what the seed asks of the user.</summary>
    public static string Describe(string? otpMessage, IOtpSeed? seed)
    {
        var asked = seed switch
        {
            SecretOtp secret => $"{DisplayMessages.AddOtpSecret} {secret.OtpAuthUrl ?? secret.Secret}",
            RadiusChallenge radius => radius.ResponseMessage,
            PushOtp => DisplayMessages.ApprovePush,
            FIDO2Otp { IsRegistrationFlow: true } => DisplayMessages.RegisterSecurityKey,
            FIDO2Otp => DisplayMessages.UseSecurityKey,
            _ => null
        };
        return string.Join(" ", new[] { otpMessage, asked }.Where(text => !string.IsNullOrEmpty(text)));
    }

    private record Fido2Answer(string CredentialId, string? PublicKey, string Signature);
}
