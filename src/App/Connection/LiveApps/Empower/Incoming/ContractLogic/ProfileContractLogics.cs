using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic(SetProfileContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        context.SetupLogic.SelectProfile(contract.Profile) ? Done() : Fail($"There is no profile '{contract.Profile}'");
}

public class RemoveProfileContractLogic(SetProfileContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        context.SetupLogic.RemoveProfile(contract.Profile)
            ? Done()
            : Fail($"Profile '{contract.Profile}' does not exist or is controlled by the administrator");
}

/// <summary>
/// Hands an external identity provider's callback to the sign-in that waits for it; else adds the
/// profile of a link and selects it, and with AutoLogin its sign-in starts without the user.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        if (context.StatusProvider.CompleteExternalSignIn(contract.Url))
        {
            return Done();
        }

        var profile = context.SetupLogic.AddProfileFromLink(contract.Url);
        context.StatusProvider.ShouldAutoLogin = contract.AutoLogin;
        return Done(profile.Group ?? profile.Name);
    }
}

public class ValidateUrlContractLogic(UrlContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var profile = Profile.FromLink(contract.Url);
        return Done(new { profile.Name, profile.Group, Controller = profile.ControllerUrl.Url.Authority, IdentityProvider = profile.IdentityProviderName });
    }
}

/// <summary>
/// The UI leaves profile selection: a state change still queued is dropped and the UI is shown
/// the setup as it is.
/// </summary>
public class AbortProfileSelectionContractLogic : IncomingContractLogic
{
    public AbortProfileSelectionContractLogic(EmptyContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.CleanUpState();
        context.StatusProvider.SendCurrentState();
        return Done();
    }
}
