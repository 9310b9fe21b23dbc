namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens text-message channels to peers named by an id; every channel opened for one peer sees
/// every message that peer sends.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Open(string peerId);
}

public interface ITextMessageCommunication : IDisposable
{
    event Action<string> OnMessageReceived;

    /// <summary>Raised when a message could not be delivered or the peer reported a failure.</summary>
    event Action OnError;

    void Send(string message);
}
