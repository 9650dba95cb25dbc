using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App;

/// <summary>
/// The settings the UI shows, as the service holds them while it runs.
/// </summary>
public class AppSettings(ClientType clientType, Logic.Components.Setup.Setup setup)
{
    public ClientType ClientType { get; } = clientType;

    public Logic.Components.Setup.Setup Setup { get; } = setup;

    public UpdateClientData UpdateClientData { get; } = new();

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();

    public bool AutoSaml { get; set; }

    public bool NoIntroMessage { get; set; }

    public bool AutoStart { get; set; }

    public bool PinCaching { get; set; }

    /// <summary>
    /// The host the web UI runs on.
    /// </summary>
    public string? BrowserHost { get; set; }

    /// <summary>
    /// The key a UI encrypts credentials with; none for local UIs.
    /// </summary>
    public string? CryptoKey { get; init; }
}

/// <summary>
/// The state of a client update, shown by the UI.
/// </summary>
public class UpdateClientData
{
    public bool IsClientUpdating { get; set; }

    public bool HasError { get; set; }

    public string? ErrorMessage { get; set; }

    public string UpdateLink { get; set; } = "";

    public bool IsUpgradableGnomeSoftware { get; set; }

    public bool IsDownloading { get; set; }
}
