using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

/// <summary>
/// Listens for UI connections on a local address and keeps accepting them.
/// </summary>
public class UiSocketListener(IPEndPoint endPoint) : SocketListener("UI", false)
{
    protected override Socket CreateListenerSocket()
    {
        var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(endPoint);
        return socket;
    }
}
