/*
 * Base for states bound to a logic object, which is told when a state is left and when its
 * successor is being prepared.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class InternalState<T> : IInternalState
    where T : IStateLogic
{
    protected readonly T Logic;

    internal InternalState(T logic)
    {
        Logic = logic;
    }

    public abstract Task ProcessAsync(Time currentTime);

    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        // A refused transition calls neither logic callback.
        if (!IsValidTransition(newState))
        {
            return false;
        }

        Logic.DiscardState(this);
        await Logic.PrepareStateAsync(newState);
        return true;
    }

    protected abstract bool IsValidTransition(IInternalState newState);
}
