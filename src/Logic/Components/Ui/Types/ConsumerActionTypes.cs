using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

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
    /// <summary>Answered at this kind of identity provider (sign-in, renewal).</summary>
    public IdentityProviderKind? ProviderKind { get; init; }
    /// <summary>The answer is a PIN (a certificate token's or a security key's).</summary>
    public bool PinRequired { get; set; }
    public ExternalSignIn? ExternalSignIn { get; set; }

    public void RemoveErrorMessage() => ErrorMessage = null;
}

/// <summary>
/// A sign-in at an external identity provider that an action waits for: the UI instance (any, when
/// empty) opens Url in a browser and hands back the callback URL the provider redirected to;
/// Complete takes it and tells whether it answered this sign-in.
/// </summary>
public record ExternalSignIn(string Url, Guid LiveAppInstance, Func<string, bool> Complete);

public class LoginAction(IdentityProviderKind identityProviderKind, string identityProviderName) : ConsumerAction("login")
{
    public static IdentityProviderKind KindOf(IdentityProvider provider) => provider switch
    {
        SamlProvider => IdentityProviderKind.External,
        CertificateProvider => IdentityProviderKind.Certificate,
        _ => IdentityProviderKind.Credentials
    };

    /// <summary>Where a certificate sign-in chooses from; read anew for each state.</summary>
    public CertificateStore? CertificateStore { get; init; }

    public IdentityProviderKind IdentityProviderKind { get; } = identityProviderKind;
    public string IdentityProviderName { get; } = identityProviderName;
    public string? UserName { get; init; }
    public bool HasStoredCredentials { get; init; }
}
