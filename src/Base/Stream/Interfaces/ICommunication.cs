namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A connected byte stream.
/// </summary>
public interface ICommunication : IDisposable
{
    void Connect(string? ipAddress = null);

    void Send(byte[] data);

    byte[] Read(int extraTimeout = 0);
}

/// <summary>
/// Accepts connections and raises <see cref="OnConnectionOpen"/> for each one.
/// </summary>
public interface ICommunicationServer : IDisposable
{
    event ConnectionOpenDelegate? OnConnectionOpen;

    void Start();
}

public delegate void ConnectionOpenDelegate(ICommunication communication);
