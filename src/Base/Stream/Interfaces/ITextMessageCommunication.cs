namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A channel of text messages: each read gives one message, a sent message ends with a newline.
/// Disposing it closes the channel.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);
}
