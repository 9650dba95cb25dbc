/*
 * Builds JSON-RPC connections, either straight over a byte stream or over a text message channel
 * bridged through an in-memory duplex stream pair. For a channel, one loop writes each incoming
 * message into the pair as a line, and another sends each line the JsonRpc writes as a message.
 * Each loop closes its own side when it ends.
 */
using System.Text;
using System.Text.Json;
using Nerdbank.Streams;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication;

public enum Connection
{
    Connected,
    Disconnected
}

public static class CommunicationHelper
{
    /// <summary>
    /// Each call to GetTimeoutTokenSource starts a fresh 30-second countdown, and the caller
    /// disposes the source.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    public static CancellationTokenSource GetTimeoutTokenSource() => new(RequestTimeout);

    /// <summary>
    /// Newline-delimited JSON-RPC 2.0 with camel-case names over the stream; the target answers the
    /// peer's calls. It reads once StartListening is called.
    /// </summary>
    public static JsonRpc CreateJsonRpc(Stream stream, object target)
        => new(new NewLineDelimitedMessageHandler(stream, stream,
            new SystemTextJsonFormatter { JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) }), target);

    /// <summary>
    /// JSON-RPC over a text message channel, one JSON-RPC message per text message. Disposing the
    /// JsonRpc disposes the channel, and a channel that ends disconnects the JsonRpc.
    /// </summary>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, object target)
    {
        // Bytes written to one stream of the pair are read from the other.
        var (rpcSide, channelSide) = FullDuplexStream.CreatePair();
        // Neither loop is awaited; each logs and ends on its own once a side closes.
        _ = ReceiveAsync(communication, channelSide);
        _ = SendAsync(communication, channelSide);
        return CreateJsonRpc(rpcSide, target);
    }

    private static async Task ReceiveAsync(ITextMessageCommunication communication, Stream channelSide)
    {
        try
        {
            while (true)
            {
                var message = await communication.ReadMessageAsync().ConfigureAwait(false);
                await channelSide.WriteAsync(Encoding.UTF8.GetBytes(message + "\n")).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            Log.Debug($"Text message channel closed: {e.Message}");
        }
        finally
        {
            // Disposing channelSide ends the JsonRpc's input, so a closed channel disconnects it.
            await channelSide.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task SendAsync(ITextMessageCommunication communication, Stream channelSide)
    {
        try
        {
            using var reader = new StreamReader(channelSide);
            // This returns null once the JsonRpc side is disposed, which ends the loop.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                await communication.SendMessageAsync(line + "\n").ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or JsonException)
        {
            Log.Debug($"Sending on the text message channel failed: {e.Message}");
        }
        finally
        {
            // Runs however the loop ended; this is how disposing the JsonRpc closes the channel.
            communication.Dispose();
        }
    }
}
