/*
 * Relies on the interface's empty defaults, so it checks nothing and never raises its events.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Dispose()
    {
    }
}
