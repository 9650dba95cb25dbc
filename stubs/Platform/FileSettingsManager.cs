// Stand-in for the operating system's settings store: the user's settings as a plain JSON file.
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;

namespace Platform;

/// <summary>
/// Keeps the settings in <c>settings.json</c> in the data folder, written on every change.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    private readonly string _path;
    private readonly object _lock = new();
    private Settings _settings;

    public FileSettingsManager(string folder, bool isService = false, bool isWeb = false)
    {
        _path = Path.Combine(folder, "settings.json");
        _settings = File.Exists(_path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path), JsonSerializerOptions.Web)! : new();
        IsService = isService;
        IsWeb = isWeb;
    }

    public string Profile { get => _settings.Profile; set => Change(s => s.Profile = value); }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settings.ProfilesControlledByAdminCollectives;
        set => Change(s => s.ProfilesControlledByAdminCollectives = [.. value]);
    }

    public bool AutoSaml { get => _settings.AutoSaml; set => Change(s => s.AutoSaml = value); }

    public bool NoIntroMessage { get => _settings.NoIntroMessage; set => Change(s => s.NoIntroMessage = value); }

    public bool AutoStart { get => _settings.AutoStart; set => Change(s => s.AutoStart = value); }

    public bool PinCaching { get => _settings.PinCaching; set => Change(s => s.PinCaching = value); }

    public bool IsService { get; }

    public bool IsWeb { get; }

    public TimeoutSettings TimeoutSettings => new(_settings.ConnectingStatusTimeout);

    public UiControllerSettingsContract UiControllerSettings
    {
        get => _settings.UiControllerSettings ?? UiControllerSettingsContract.FromControllerSettings(null);
        set => Change(s => s.UiControllerSettings = value);
    }

    public IReadOnlyList<SavedProfile> Profiles { get => _settings.Profiles; set => Change(s => s.Profiles = [.. value]); }

    public IReadOnlyList<StoredProfileConfiguration> ProfileConfigurations
    {
        get => _settings.ProfileConfigurations;
        set => Change(s => s.ProfileConfigurations = [.. value]);
    }

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message) =>
        Change(s => s.ConfirmedMessagesOfTheDay[collective] = message);

    public bool IsMessageOfTheDayConfirmed(string collective, string message) =>
        _settings.ConfirmedMessagesOfTheDay.GetValueOrDefault(collective) == message;

    public void Wipe() => Change(s => _settings = new());

    private void Change(Action<Settings> change)
    {
        lock (_lock)
        {
            change(_settings);
            File.WriteAllText(_path, JsonSerializer.Serialize(_settings, JsonSerializerOptions.Web));
        }
    }

    private sealed class Settings
    {
        public string Profile { get; set; } = "";
        public List<string> ProfilesControlledByAdminCollectives { get; set; } = [];
        public bool AutoSaml { get; set; }
        public bool NoIntroMessage { get; set; }
        public bool AutoStart { get; set; }
        public bool PinCaching { get; set; }

        /// <summary>
        /// Seconds a session shows "connecting" before it shows the sites it has.
        /// </summary>
        public int ConnectingStatusTimeout { get; set; } = 30;

        public UiControllerSettingsContract? UiControllerSettings { get; set; }
        public Dictionary<string, string> ConfirmedMessagesOfTheDay { get; set; } = [];
        public List<SavedProfile> Profiles { get; set; } = [];
        public List<StoredProfileConfiguration> ProfileConfigurations { get; set; } = [];
    }
}
