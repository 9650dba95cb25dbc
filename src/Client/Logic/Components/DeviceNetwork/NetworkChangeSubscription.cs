/*
 * Attaches a callback to NetworkChange.NetworkAddressChanged when constructed and detaches it on
 * Dispose. The wrapping handler is kept in a field so the same delegate instance can be removed
 * later. If subscribing fails, the failure is logged and _subscribed stays false, which makes
 * Dispose skip removal.
 */
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action? onChangeReset)
    {
        _handler = (_, _) => { onChangeReset?.Invoke(); };
        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException e)
        {
            Log.Warn("Failed to add network address change listener: " + e.GetMessage());
        }
    }

    public void Dispose()
    {
        if (!_subscribed) return;
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException e)
        {
            Log.Warn("Failed to remove network address change listener: " + e.GetMessage());
        }
    }
}
