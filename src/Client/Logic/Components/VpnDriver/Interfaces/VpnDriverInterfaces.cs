using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ConnectionChangedDelegate(bool connected);

/// <summary>
/// The VPN driver that connects the sites.
/// </summary>
public interface IVpnDriver
{
    string DriverName { get; }

    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ErrorDelegate OnError;

    event ConnectionChangedDelegate OnConnectionChanged;

    event VpnDriverCommunication.NetworkIdleStatusDelegate OnNetworkIdleStatus;

    bool Connected { get; }

    /// <summary>
    /// The driver has not yet reported the sites of the last config.
    /// </summary>
    bool OutOfSync { get; }

    void Connect();

    void Close();

    void LogExtraInfo();

    void SetLogLevel(LogLevel logLevel);

    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
}

/// <summary>
/// Carries the sites' control-channel messages to and from their gateways.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    event ConnectionChangedDelegate OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
