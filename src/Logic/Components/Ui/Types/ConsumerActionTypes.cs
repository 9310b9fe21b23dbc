using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage(string message, int code)
{
    public string Message { get; } = message;

    /// <summary>
    /// The HTTP status behind the error where there is one (402 means an expired licence), else 0.
    /// </summary>
    public int Code { get; } = code;

    public override string ToString() => Code == 0 ? Message : $"{Message} ({Code})";
}

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting
}

/// <summary>
/// The kind of sign-in a login action asks the UI for, following the profile's identity provider.
/// </summary>
public enum IdentityProviderKind
{
    Credentials,
    External,
    Certificate
}

/// <summary>
/// Something the UI shows and the user answers, addressed by Id. Consumable is what answers it
/// when it came from a consumable.
/// </summary>
public class ConsumerAction(string kind)
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Kind { get; } = kind;
    public string? Message { get; init; }
    public IConsumable? Consumable { get; init; }
    public ErrorMessage? ErrorMessage { get; set; }
    public bool PinRequired { get; set; }

    public void RemoveErrorMessage() => ErrorMessage = null;
}

public class LoginAction(IdentityProviderKind identityProviderKind, string identityProviderName) : ConsumerAction("login")
{
    public IdentityProviderKind IdentityProviderKind { get; } = identityProviderKind;
    public string IdentityProviderName { get; } = identityProviderName;
    public string? UserName { get; init; }
    public bool HasStoredCredentials { get; init; }
}
