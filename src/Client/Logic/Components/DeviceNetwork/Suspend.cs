/*
 * Parameterless void callback signature; handlers receive no data with the call.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Suspend();
