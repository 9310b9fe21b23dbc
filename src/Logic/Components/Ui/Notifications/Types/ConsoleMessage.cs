namespace Shared.Client.Logic.Components.Ui.Notifications.Types;

/// <summary>A notification for the user about one source, such as a controller or an identity provider.</summary>
public class ConsoleMessage(string message, string source, ConsoleMessage.MessageType type)
{
    public enum MessageType
    {
        Error,
        Warning,
        Info
    }

    public string Message { get; } = message;
    public string Source { get; } = source;
    public MessageType Type { get; } = type;
    public DateTimeOffset Time { get; } = DateTimeOffset.UtcNow;
}
