namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Marks something the user-action logic turns into a user action and consumes once answered.
/// </summary>
public interface IConsumable
{
}
