namespace Shared.Client.Vpn;

/// <summary>
/// Where the VPN driver listens (a loopback address and port from the service's settings).
/// </summary>
public record VpnDriverAddress(string Host, int Port);
