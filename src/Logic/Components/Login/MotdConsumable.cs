using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The controller's message of the day; Host names the controller (collective) it came from, so
/// that a confirmed message is not shown again.
/// </summary>
public record MotdConsumable(string Host, string Message, bool FullScreen) : IConsumable
{
    public static IConsumable GetFullScreen(string host, string message) => new MotdConsumable(host, message, true);
}
