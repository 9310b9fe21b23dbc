using Shared.Client.Logic.Components.Ui.Notifications.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.Notifications;

/// <summary>
/// Passes the notifications that background logic reports on to whoever shows them to the user.
/// </summary>
public class ErrorMessageNotificationHandler
{
    public static ErrorMessageNotificationHandler Instance { get; } = new();

    public event Action<ConsoleMessage>? OnMessageReported;

    public void ReportForController(string message, string controller, ConsoleMessage.MessageType type)
    {
        Log.Info($"Notification ({type}) for '{controller}': {message}");
        OnMessageReported?.Invoke(new ConsoleMessage(message, controller, type));
    }
}
