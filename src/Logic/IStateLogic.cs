namespace Shared.Client.Logic;

/// <summary>
/// A marker with no members; each implementation decides what it carries.
/// </summary>
public interface IInternalState
{
}

public interface IStateLogic
{
    void DiscardState(IInternalState state);

    Task PrepareStateAsync(IInternalState state);
}
