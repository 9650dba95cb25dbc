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
