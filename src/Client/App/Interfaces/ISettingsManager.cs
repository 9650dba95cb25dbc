using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;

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

    /// <summary>
    /// The user's profiles in their order.
    /// </summary>
    IReadOnlyList<SavedProfile> Profiles { get; set; }

    /// <summary>
    /// The last profile configuration each controller sent.
    /// </summary>
    IReadOnlyList<StoredProfileConfiguration> ProfileConfigurations { get; set; }

    void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message);

    bool IsMessageOfTheDayConfirmed(string collective, string message);

    void Wipe();
}

/// <summary>
/// Seconds the session shows "connecting" before it shows the sites it has.
/// </summary>
public record TimeoutSettings(int ConnectingStatusTimeout);

/// <summary>
/// A profile as the settings keep it; its identity provider is rebuilt from the provider's type
/// (and a SAML provider's sign-in page).
/// </summary>
public record SavedProfile(string Name, string Url, string? CaFingerprint, string? Grouping, string IdentityProvider,
    string IdentityProviderType, string? LoginUrl, bool RememberMe);

/// <summary>
/// A controller's profile configuration and whether it was applied.
/// </summary>
public record StoredProfileConfiguration(string ControllerHost, string CaFingerprint, ProfileSettingsContract Settings, bool Applied);
