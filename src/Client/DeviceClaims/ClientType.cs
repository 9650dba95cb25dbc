namespace Shared.Client.DeviceClaims;

/// <summary>
/// What kind of client the service serves.
/// </summary>
public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless
}
