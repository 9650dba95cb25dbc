namespace Shared.Service.Interfaces;

/// <summary>
/// Opens the connection to a local peer, such as the VPN driver.
/// </summary>
public interface ITextCommunicationFactory
{
    /// <exception cref="IOException">The peer cannot be reached.</exception>
    Stream Open();
}
