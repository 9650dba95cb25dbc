using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Determine whether you're running in a trusted network.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task>? OnSuspendAsync;
    event Resume? OnResume;
    event IpAddressChange? OnIpAddressChange;

    /// <summary>
    /// Default members do nothing, so implementations such as the null variant need only declare
    /// the events.
    /// </summary>
    void Initialize()
    {
    }

    Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    /// <summary>
    /// Not implemented by DeviceNetworkLogic, so calls through the interface use this empty
    /// default.
    /// </summary>
    void ResetTimeout(int? addSeconds = null)
    {
    }
}
