/*
 * Defines the three states of BusinessLogic. Each state hands its processing step back to the
 * logic and limits which state may follow: idle accepts any state, setup accepts only profile, and
 * profile accepts only setup.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class BusinessLogicState(BusinessLogic logic) : InternalState<BusinessLogic>(logic)
{
}

internal class IdleState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        // Any state may follow idle, including another idle state.
        return true;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return "idle";
    }
}

internal class SetupState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        // A repeated setup request made while in setup is refused and changes nothing.
        return newState is ProfileState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSetupAsync(currentTime);
    }

    public override string ToString()
    {
        return "setup";
    }
}

internal class ProfileState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is SetupState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessProfileAsync(currentTime);
    }

    public override string ToString()
    {
        return "profile";
    }
}
