namespace Shared.Client.Logic.Components.Gateway.Types;

public record Gateway(string Name, string Host, string VpnProtocol, int Weight);

/// <summary>
/// A site whose gateway connection the driver is to drop and make again.
/// </summary>
public record DisconnectedGateway(string Site, string? Gateway);
