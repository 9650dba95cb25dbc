using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Packs the service's log, the session's entitlements and the app shortcuts into one zip file in
/// the log folder.
/// </summary>
public class LogPackageHandler
{
    /// <summary>
    /// Given the folder being packed, adds the session's files and answers the app shortcuts.
    /// </summary>
    public event Func<string, AppShortcutStore>? OnSaveLogs;

    /// <returns>The zip file's path, or null when there is no log folder.</returns>
    public Task<string?> SaveLogsAsync() => Task.Run(() =>
    {
        var logFolder = Log.LogFolder;
        if (logFolder == null)
        {
            return null;
        }

        var folder = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            var log = Path.Combine(logFolder, Log.LogFileName);
            if (File.Exists(log))
            {
                File.Copy(log, Path.Combine(folder, Log.LogFileName));
            }

            if (OnSaveLogs?.Invoke(folder) is { } shortcuts)
            {
                File.WriteAllText(Path.Combine(folder, "app-shortcuts.json"), shortcuts.ToJson(Serializer.IndentedJson));
            }

            var zip = Path.Combine(logFolder, $"logs-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(folder, zip);
            Log.Info($"Log package saved to '{zip}'.");
            return (string?)zip;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    });
}
