using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The user's settings, kept across runs.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The selected profile.
    /// </summary>
    string Profile { get; set; }

    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool AutoSaml { get; set; }

    bool NoIntroMessage { get; set; }

    bool AutoStart { get; set; }

    bool PinCaching { get; set; }

    /// <summary>
    /// The settings belong to the service; the UI does not change them.
    /// </summary>
    bool IsService { get; }

    bool IsWeb { get; }

    TimeoutSettings TimeoutSettings { get; }

    UiControllerSettingsContract UiControllerSettings { get; set; }

    void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message);

    bool IsMessageOfTheDayConfirmed(string collective, string message);

    void Wipe();
}

/// <summary>
/// Seconds the session shows "connecting" before it shows the sites it has.
/// </summary>
public record TimeoutSettings(int ConnectingStatusTimeout);
