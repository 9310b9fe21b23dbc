using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMessageContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondClientUpdateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondReasonContractLogic(RespondReasonContract contract) : AnswerContractLogic(contract, contract.Reason);

/// <summary>
/// A confirmed message of the day is remembered for its controller, so it is not shown again.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : AnswerContractLogic(contract, "")
{
    protected override Task BeforeAnswerAsync(EmpowerIncomingContractLogic context, ConsumerAction action)
    {
        if (action.Consumable is MotdConsumable motd && context.UiSession.ActionCenter is ActionCenter actionCenter)
        {
            actionCenter.ConfirmMessageOfTheDay(motd.Host, motd.Message);
        }

        return Task.CompletedTask;
    }
}

public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "")
{
    protected override Task BeforeAnswerAsync(EmpowerIncomingContractLogic context, ConsumerAction action) =>
        action.Consumable is ProfileConfigurationUpdateConsumable update ? update.ApplyAsync() : Task.CompletedTask;
}

/// <summary>
/// Leaves the fallback member of a profile group for the preferred one.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : AnswerContractLogic(contract, "")
{
    protected override Task BeforeAnswerAsync(EmpowerIncomingContractLogic context, ConsumerAction action)
    {
        context.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        return context.SetupLogic.RefreshSelectedProfileAsync();
    }
}

public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : AnswerContractLogic(contract, null);

public class RespondUserActionBackLogic(RespondGenericContract contract) : AnswerContractLogic(contract, null);

/// <summary>
/// The user opened the action. Only a renewal is carried out by opening it; other actions wait
/// for their answer.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : IncomingContractLogic
{
    public override async Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var action = context.FindAction(contract.Id);
        if (action == null)
        {
            return UnknownAction(contract.Id);
        }

        if (action.Consumable is TokenRenewalConsumable)
        {
            await context.AnswerAsync(action, "");
        }

        return ResponseContract.Ok();
    }
}

/// <summary>
/// The user closed the action without answering it, which declines it.
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : AnswerContractLogic(contract, null);

public class AppTriggeredContractLogic(AppTriggeredContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        context.UiSession.ClientApps?.Launch(contract.Id) == true ? Done() : Fail($"No client app '{contract.Id}' is on offer");
}

public class AppCancelledContractLogic(AppCancelledContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.UiSession.ClientApps?.Cancel(contract.Id);
        return Done();
    }
}

public class GetEntitlementsContractLogic : IncomingContractLogic
{
    public GetEntitlementsContractLogic(EmptyContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context) => Done(context.UiSession.SessionDetailsHandler.GetEntitlementsContracts());
}
