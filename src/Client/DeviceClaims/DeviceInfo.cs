namespace Shared.Client.DeviceClaims;

/// <summary>
/// The device a sign-in comes from.
/// </summary>
public record DeviceInfo(string DeviceId, string Hostname);
