using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class UiExtensions
{
    /// <summary>
    /// Disconnecting already counts as disconnected.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus status) =>
        status is ConnectionStatus.Disconnected or ConnectionStatus.Disconnecting;

    /// <summary>
    /// Null when there is no login action.
    /// </summary>
    public static LoginAction? FindFirstLoginAction(this IEnumerable<ConsumerAction> actions) =>
        actions.OfType<LoginAction>().FirstOrDefault();
}
