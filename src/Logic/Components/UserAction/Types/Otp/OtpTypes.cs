namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>What the controller sets up for a user's one-time codes.</summary>
public interface IOtpSeed;

/// <summary>A new TOTP secret for the user's authenticator app.</summary>
public record SecretOtp(string Secret, string? Barcode, string? OtpAuthUrl, string? InputType) : IOtpSeed;

public record RadiusChallenge(string? ResponseMessage, string? State, int Timeout, string? InputType) : IOtpSeed;

public record PushOtp(bool SendPassword, int Timeout) : IOtpSeed;

public record FIDO2Otp(string? Challenge, bool IsRegistrationFlow) : IOtpSeed;

/// <summary>The seed is already set up; the user just enters a code.</summary>
public record NoSeed(string? InputType) : IOtpSeed;

/// <summary>A one-time code answering a remedy; Timeout is the extra seconds the controller may take.</summary>
public class OtpRequestInformation(string otp, RemedyProperties remedyProperties, int timeout)
{
    public string Otp { get; } = otp;
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public int Timeout { get; } = timeout;

    public override string ToString() => $"OTP for claim '{RemedyProperties.ClaimSuffix}' at {RemedyProperties.ProviderId}";
}
