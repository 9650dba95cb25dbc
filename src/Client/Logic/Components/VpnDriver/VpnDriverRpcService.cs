using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}

public delegate void ErrorDelegate(VpnErrorCode code, string message);

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string? ip4, string? ip6);

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void ControlChannelErrorReceivedDelegate(string siteId);

/// <summary>
/// The VPN driver's notifications, with named params: the sites' statuses and the device's
/// allocated addresses, a site's control-channel message or the error that it cannot be carried,
/// and how long the network has been idle.
/// </summary>
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
        => communication.HandleOnStatusDelegate(sites, ip4, ip6);

    [JsonRpcMethod("send-to")]
    public void SendTo(string id, string siteId, JsonElement message)
        => communication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId)
        => communication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdle(uint secondsIdle)
        => communication.HandleNetworkIdleStatus(secondsIdle);
}
