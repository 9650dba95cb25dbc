using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The driver interfaces over the driver link. The connection state follows the link's status, and
/// a site config counts as in sync once the driver has reported the sites' statuses after it.
/// </summary>
public partial class VpnDriverCommunication
{
    private SiteConfig? _deployedSiteConfig;

    public event ConnectionChangedDelegate? OnConnectionChanged;

    public string DriverName => "VpnDriver";

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    private void JoinDriverInterfaces()
    {
        OnStatusChanged += status =>
        {
            Connected = status == VpnDriverCommunicationStatus.Connected;
            // A driver connection starts without sites, so the config is deployed again.
            _deployedSiteConfig = null;
            OnConnectionChanged?.Invoke(Connected);
        };
        OnSiteStatusChanged += (_, _, _) => OutOfSync = false;
    }

    /// <summary>
    /// Sends each new config once; a config without sites undeploys.
    /// </summary>
    void IVpnDriver.SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        if (siteConfig == _deployedSiteConfig)
        {
            return;
        }

        OutOfSync = true;
        if (siteConfig.Sites.Count == 0)
        {
            UnDeploy();
        }
        else
        {
            Deploy(siteConfig);
        }

        _deployedSiteConfig = siteConfig;
    }

    void IVpnDriver.GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
        => disconnectedGateways.ForEach(Disconnect);

    event NetworkIdleStatusDelegate IVpnDriver.OnNetworkIdleStatus
    {
        add => OnNetworkIdleStatusReceived += value;
        remove => OnNetworkIdleStatusReceived -= value;
    }

    event ControlChannelMessageReceivedDelegate IVpnDriverControlChannelCommunication.OnControlChannelMessageReceived
    {
        add => OnSendToMessageReceived += value;
        remove => OnSendToMessageReceived -= value;
    }

    event ControlChannelErrorReceivedDelegate IVpnDriverControlChannelCommunication.OnControlChannelErrorReceived
    {
        add => OnSendToErrorReceived += value;
        remove => OnSendToErrorReceived -= value;
    }

    void IVpnDriverControlChannelCommunication.SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        => SendToMessage(contract);
}
