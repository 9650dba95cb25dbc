// Stand-in for what the operating system tells and does for the service: the user's idle time, the device's network filter pause and the browser's cookies.
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Platform;

/// <summary>
/// The user's idle seconds are read from the file <c>idle-seconds</c> in the data folder (none: 0).
/// </summary>
public class PlatformTools(string folder) : IPlatformTools
{
    private readonly string _idleSecondsPath = Path.Combine(folder, "idle-seconds");

    public bool Pause { get; set; }

    public bool ShouldIBeRunning => true;

    public int UserSecondsIdle =>
        File.Exists(_idleSecondsPath) && int.TryParse(File.ReadAllText(_idleSecondsPath).Trim(), out var seconds) ? seconds : 0;

    public void ClearCookies() => Log.Info("Browser cookies cleared.");
}
