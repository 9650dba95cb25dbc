namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the operating system does for the service.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// Pauses the device's network filtering while no session is signed in.
    /// </summary>
    bool Pause { set; }

    /// <summary>
    /// False while the device sleeps or the user is not logged on.
    /// </summary>
    bool ShouldIBeRunning { get; }

    /// <summary>
    /// Seconds since the user's last input on the device.
    /// </summary>
    int UserSecondsIdle { get; }

    void ClearCookies();
}

/// <summary>
/// The configuration an administrator deploys with the client.
/// </summary>
public interface IConfiguratorManager
{
    Logic.IdentityProviders.Credentials? GetCredentials();
}
