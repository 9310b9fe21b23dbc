using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One request of the UI, carried out by <see cref="EmpowerIncomingContractLogic.ContractResponse"/>.
/// </summary>
public abstract class IncomingContractLogic
{
    public abstract Task<object> ExecuteAsync(EmpowerIncomingContractLogic context);

    protected static Task<object> Done(object? data = null) => Task.FromResult<object>(ResponseContract.Ok(data));

    protected static Task<object> Fail(string error) => Task.FromResult<object>(ResponseContract.Failed(error));

    protected static ResponseContract UnknownAction(string? id) => ResponseContract.Failed($"No user action '{id}' is pending");
}

/// <summary>
/// Answers the pending user action of the contract's id; a null answer declines it. An id that
/// names no pending action is refused.
/// </summary>
public abstract class AnswerContractLogic(RespondGenericContract contract, string? answer) : IncomingContractLogic
{
    public override async Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var action = context.FindAction(contract.Id);
        if (action == null)
        {
            return UnknownAction(contract.Id);
        }

        await BeforeAnswerAsync(context, action);
        await context.AnswerAsync(action, answer);
        return ResponseContract.Ok();
    }

    protected virtual Task BeforeAnswerAsync(EmpowerIncomingContractLogic context, ConsumerAction action) => Task.CompletedTask;
}
