/*
 * Connects by TCP to the given host and port and returns the stream; a failed connection surfaces
 * as IOException, which wraps the socket error.
 */
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Connects over TCP to the given host and port.
/// </summary>
public class TcpTextCommunicationFactory(string host, int port) : ITextCommunicationFactory
{
    public Stream Open()
    {
        var client = new TcpClient();
        try
        {
            client.Connect(host, port);
            return client.GetStream();
        }
        catch (SocketException e)
        {
            // The caller gets no stream on failure, so the client must be disposed here.
            client.Dispose();
            throw new IOException($"Cannot connect to {host}:{port}. {e.Message}", e);
        }
    }
}
