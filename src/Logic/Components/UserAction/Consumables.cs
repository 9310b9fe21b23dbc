using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The controller asks for a one-time password while the claims token is renewed. The answer
/// gives a new token, or the window runs out, or the user signs out instead; a lost connection
/// fails over.
/// </summary>
public class RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onNewToken, Action onMfaExpired, Action onLogout, Action onFailover) : IConsumable
{
    public string OtpMessage { get; } = otpMessage;
    public Action<PostAuthenticationResponse> OnNewToken { get; } = onNewToken;
    public Action OnMfaExpired { get; } = onMfaExpired;
    public Action OnLogout { get; } = onLogout;
    public Action OnFailover { get; } = onFailover;
}

/// <summary>The session must be renewed by the user (for example through the external identity provider).</summary>
public class TokenRenewalConsumable(Action onRenew) : IConsumable
{
    public Action OnRenew { get; } = onRenew;
}

/// <summary>The session runs on a fallback member of its profile group; the user may move back to the preferred one.</summary>
public record ReconnectFallbackProfileConsumable(string PreferredProfile) : IConsumable;
