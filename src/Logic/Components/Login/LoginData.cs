using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one sign-in works with. Consumables gathered before the user-action logic exists wait
/// here and are handed over to it after sign-in.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; init; }

    public IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; } = new();

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }
}
