namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// The device left a trusted network.
/// </summary>
public delegate void Resume();

/// <summary>
/// An address of the device's network adapters changed.
/// </summary>
public delegate void IpAddressChange();

/// <summary>
/// Listens to the operating system's network address changes until disposed.
/// </summary>
public interface INetworkChangeSubscription : IDisposable;
