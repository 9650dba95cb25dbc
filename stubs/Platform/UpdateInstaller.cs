// Stand-in for the operating system's installer of client updates: records the package it is given.
using Shared.Client.App.Interfaces;

namespace Platform;

/// <summary>
/// Each install adds a line with the time and the package path to <c>installed-updates.log</c> in
/// the data folder.
/// </summary>
public class UpdateInstaller(string folder) : IUpdateInstaller
{
    public bool Install(string packagePath, out string? error)
    {
        if (!File.Exists(packagePath))
        {
            error = $"The update package '{packagePath}' does not exist.";
            return false;
        }

        File.AppendAllText(Path.Combine(folder, "installed-updates.log"), $"{DateTimeOffset.UtcNow:O} {packagePath}\n");
        error = null;
        return true;
    }
}
