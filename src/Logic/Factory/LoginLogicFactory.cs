using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the login logic of one profile's session, each time the session starts signing in.
/// </summary>
public class LoginLogicFactory(Profile profile, StatusProvider statusProvider, AppConfiguration appConfig, ControllerLoginApi controllerLoginApi)
{
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) =>
        new(loginData, shouldAutoLogin, isSso, profile, statusProvider, appConfig, controllerLoginApi);
}
