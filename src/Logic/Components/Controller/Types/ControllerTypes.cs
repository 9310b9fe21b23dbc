using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Types;

public enum LoginFlowType
{
    Mfa,
    LoggedIn
}

/// <summary>
/// The outcome of an authentication: signed in (with a password warning if the controller sent
/// one), or a one-time password is needed first, as OnBoardingRestErrorContract says.
/// </summary>
public record PostAuthenticationResponse(LoginFlowType LoginFlowType, OnBoardingRestErrorContract? OnBoardingRestErrorContract, PasswordWarningContract? PasswordWarning);

public record PasswordWarningConsumable(string Message, DateTime Expires) : IConsumable;

/// <summary>
/// The controller's discovery: its API version and product version, the identity provider asked
/// about, and the addresses clients may reach it at.
/// </summary>
public class DiscoveryResponse
{
    public string ApiVersion { get; set; } = "";
    public string? Version { get; set; }
    public ProviderNameObject? IdentityProvider { get; set; }
    public List<string> ClientConnections { get; set; } = new();
}

/// <summary>The controller's clock (UTC).</summary>
public class TimeResponse
{
    public DateTime DateTime { get; set; }
}
