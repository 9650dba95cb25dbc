using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl.Server;

/// <summary>
/// An accepted socket connection; <see cref="Stream"/> is what a JSON-RPC connection runs over.
/// </summary>
public class SocketCommunication(Socket socket, string name) : ICommunication
{
    public NetworkStream Stream { get; } = new(socket, true);

    /// <summary>
    /// An accepted connection is connected already.
    /// </summary>
    public void Connect(string? ipAddress = null) => throw new InvalidOperationException($"{name}: an accepted connection is already connected.");

    public void Send(byte[] data) => Stream.Write(data);

    /// <exception cref="IOException">The other side closed the connection.</exception>
    public byte[] Read(int extraTimeout = 0)
    {
        var buffer = new byte[16384];
        var count = Stream.Read(buffer);
        return count > 0 ? buffer[..count] : throw new IOException($"{name}: connection closed.");
    }

    public void Dispose()
    {
        Log.Debug($"{name}: closing connection.");
        Stream.Dispose();
    }
}
