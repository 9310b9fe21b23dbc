namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries a message meant for the user; <see cref="Code"/> is the HTTP status behind it, or 0.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, 0)
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

/// <summary>A connection failure told to the user.</summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);

public class NoEntitlementException() : Exception("No entitlement token was issued.");

/// <summary>The controller wants a one-time password before it lets this device on board.</summary>
public class OnBoardingOtpException() : Exception("A one-time password is required for on-boarding.")
{
    public string OtpMessage { get; set; }
    public string Username { get; set; }
}

public class InvalidClaimsTokenException(string message) : Exception(message);

/// <summary>The controller no longer accepts the claims token or the stored credentials.</summary>
public class ClaimsTokenExpiredException(string message) : Exception(message);

public class UnknownUserException(string message) : Exception(message);

/// <summary>The PIN cached for the hardware token was cleared, so the device cannot sign.</summary>
public class CryptographicCachedPinException(string message, Exception inner) : Exception(message, inner);
