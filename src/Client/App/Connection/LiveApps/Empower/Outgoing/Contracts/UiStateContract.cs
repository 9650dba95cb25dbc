using System.Text.Json.Nodes;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// What the UI shows, sent whole on every change ("state" notification).
/// </summary>
public class UiStateContract
{
    public ConnectionStatus ConnectionStatus { get; init; }

    public bool Suspended { get; init; }

    public List<UiProfileContract> Profiles { get; init; } = [];

    public string? SelectedProfile { get; init; }

    public bool ProfileSelectionOngoing { get; init; }

    public SwitchingProfileInformation? ProfileSwitch { get; init; }

    /// <summary>
    /// The pending sign-in prompt and user actions: id, type, errorMessage and the public fields of
    /// each action's type, without secrets.
    /// </summary>
    public List<JsonObject> Actions { get; init; } = [];

    /// <summary>
    /// The signed-in user, the sites with their status and addresses, suspension, banner.
    /// </summary>
    public SessionDetails? Session { get; init; }

    public List<AppShortcut> AppShortcuts { get; init; } = [];

    public ClientType ClientType { get; init; }

    public bool AutoStart { get; init; }

    public bool AutoSaml { get; init; }

    public bool PinCaching { get; init; }

    public bool NoIntroMessage { get; init; }

    public UiControllerSettingsContract? ControllerSettings { get; init; }

    public UpdateClientData? ClientUpdate { get; init; }

    public bool HasPendingVersionUpdate { get; init; }

    public string? HelpUrl { get; init; }
}

/// <summary>
/// A profile as the UI lists it.
/// </summary>
public record UiProfileContract(string Name, string Url, string IdentityProvider, string? Group);
