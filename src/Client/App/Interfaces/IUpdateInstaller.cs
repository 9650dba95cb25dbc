namespace Shared.Client.App.Interfaces;

/// <summary>
/// The device's installer of client updates.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// Starts the update; false with the reason when it cannot.
    /// </summary>
    bool Install(string packagePath, out string? error);
}
