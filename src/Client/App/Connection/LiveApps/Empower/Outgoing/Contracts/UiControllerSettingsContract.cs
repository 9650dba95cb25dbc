using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The controller's client settings as the UI reads them.
/// </summary>
public record UiControllerSettingsContract(Toggle KeepMeSignedIn, Toggle SamlAutoSignIn, Toggle AutoStart)
{
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings? settings) =>
        new(settings?.KeepMeSignedIn ?? Toggle.None, settings?.SamlAutoSignIn ?? Toggle.None, settings?.AutoStart ?? Toggle.None);
}
