namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// The device left the trusted network; the session resumes.
/// </summary>
public delegate void Resume();

/// <summary>
/// The device's addresses changed.
/// </summary>
public delegate void IpAddressChange();

/// <summary>
/// A subscription to the system's network address changes; disposing it ends it.
/// </summary>
public interface INetworkChangeSubscription : IDisposable;
