/*
 * Ties one UI's JSON-RPC connection to StatusProvider's events: Attach stores the connection and
 * the UI's instance id and subscribes one send method per event, Detach unsubscribes them, and
 * each handler sends one notification. The state notification is a snapshot built at send time
 * from settings, profiles, pending actions, session and update data. Pending actions are turned
 * into JSON objects by reflection, leaving out secret-named, secure-typed and delegate-typed
 * properties. Before Attach the connection is null, so a send only ends in the logged failure.
 */
using System.Reflection;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Cryptography;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The service's side of one UI connection: while attached, what StatusProvider announces goes to
/// the UI as JSON-RPC notifications ("state", "weblink", "samlLink", "storedSettings", "cleanUp",
/// "shutdown").
/// </summary>
public class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    /// <summary>
    /// Matched against property names exactly, case included.
    /// </summary>
    private static readonly string[] SecretNames = ["Password", "Pin", "Otp", "Fido2Pin"];
    private readonly object _stateLock = new();
    private StreamJsonRpc.JsonRpc? _rpc;
    /// <summary>
    /// Compared with the instance a sign-in link carries, to pick the UI that gets it.
    /// </summary>
    private Guid _liveAppInstance;

    protected StatusProvider StatusProvider { get; } = statusProvider;

    internal void Attach(StreamJsonRpc.JsonRpc rpc, Guid liveAppInstance)
    {
        _rpc = rpc;
        _liveAppInstance = liveAppInstance;
        // Every attached handshake gets every event, so with several UIs each one is notified.
        // Each Attach adds one more subscription and each Detach removes one, so the two must be
        // paired.
        StatusProvider.OnSendCurrentState += SendState;
        StatusProvider.OnSendWeblink += SendWeblink;
        StatusProvider.OnSendSamlLink += SendSamlLink;
        StatusProvider.OnSendStoredSettings += SendStoredSettings;
        StatusProvider.OnCleanUpState += SendCleanUp;
        StatusProvider.OnShutdown += SendShutdown;
    }

    internal void Detach()
    {
        // Delegate removal matches target and method, so only this instance's handlers are taken
        // off and the other UIs stay subscribed.
        StatusProvider.OnSendCurrentState -= SendState;
        StatusProvider.OnSendWeblink -= SendWeblink;
        StatusProvider.OnSendSamlLink -= SendSamlLink;
        StatusProvider.OnSendStoredSettings -= SendStoredSettings;
        StatusProvider.OnCleanUpState -= SendCleanUp;
        StatusProvider.OnShutdown -= SendShutdown;
    }

    private void SendState()
    {
        // One state at a time, so the UI never gets an older state after a newer one.
        lock (_stateLock)
        {
            // Building the state and starting the send happen under the lock; Notify hands control
            // back here at its first await that does not complete at once.
            Notify("state", CreateState());
        }
    }

    private void SendWeblink(string url) => Notify("weblink", url);

    /// <summary>
    /// A sign-in link goes to the UI that started the sign-in; one without an instance to any.
    /// </summary>
    private void SendSamlLink(string url, Guid? instance)
    {
        // Example: a link with a null instance goes to every attached UI; one with a Guid goes
        // only to the UI attached with that same Guid.
        if (instance == null || instance == _liveAppInstance)
        {
            Notify("samlLink", url);
        }
    }

    private void SendStoredSettings(string secureStorageBlob) => Notify("storedSettings", secureStorageBlob);

    private void SendCleanUp() => Notify("cleanUp");

    private void SendShutdown() => Notify("shutdown");

    /// <summary>
    /// The params array carries the notification's arguments; Notify("cleanUp") sends an empty
    /// list. Callers do not wait for the send, and a failed send is only logged.
    /// </summary>
    private async void Notify(string method, params object?[] arguments)
    {
        try
        {
            await _rpc!.NotifyAsync(method, arguments).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The connection may have ended meanwhile; the next state goes to the UIs still there.
            Log.Debug($"UI notification '{method}' not sent: {e.Message}");
        }
    }

    /// <summary>
    /// Each call reads the providers afresh, so the UI always gets the whole current state and
    /// never a difference.
    /// </summary>
    private UiStateContract CreateState()
    {
        var settings = StatusProvider.AppSettings;
        // The spread copies the shortcuts into a new list, so the contract does not share the
        // store's collection.
        return new UiStateContract
        {
            ConnectionStatus = StatusProvider.ConnectionStatus,
            Suspended = StatusProvider.Suspended,
            Profiles = settings.Setup.Profiles.Select(profile => new UiProfileContract(profile.Name,
                profile.ControllerUrl.Url.ToString(), profile.IdentityProvider.Name, profile.Grouping)).ToList(),
            SelectedProfile = StatusProvider.SetupLogic.SelectedProfile?.Name,
            ProfileSelectionOngoing = StatusProvider.ProfileSelectionOngoing,
            ProfileSwitch = settings.LastProfileSwitch,
            Actions = StatusProvider.GetPendingConsumerActions().Select(ToJson).ToList(),
            Session = StatusProvider.SessionDetailsHandler.SessionDetails,
            AppShortcuts = [.. StatusProvider.AppShortcutStore.Shortcuts],
            ClientType = settings.ClientType,
            AutoStart = settings.AutoStart,
            AutoSaml = settings.AutoSaml,
            PinCaching = settings.PinCaching,
            NoIntroMessage = settings.NoIntroMessage,
            ControllerSettings = UiControllerSettingsContract.FromControllerSettings(StatusProvider.ClientSettings),
            ClientUpdate = settings.UpdateClientData,
            HasPendingVersionUpdate = StatusProvider.HasPendingVersionUpdate,
            HelpUrl = StatusProvider.HelpUrl,
        };
    }

    /// <summary>
    /// The public properties of the action's type, leaving out passwords, PINs, codes and functions.
    /// </summary>
    private static JsonObject ToJson(IAction action)
    {
        var fields = new JsonObject();
        // Indexers are left out because GetValue needs index arguments for them. DistinctBy keeps
        // the first property of a name, since a property hidden in a derived type can appear
        // twice.
        foreach (var property in action.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(property => property.GetIndexParameters().Length == 0 && !SecretNames.Contains(property.Name)
                                        && property.PropertyType != typeof(SecureBytes) && property.PropertyType != typeof(SecureString)
                                        && !typeof(Delegate).IsAssignableFrom(property.PropertyType))
                     .DistinctBy(property => property.Name))
        {
            // Names are camel-cased, e.g. "UserName" becomes "userName"; values use the same JSON
            // options as the rest of the UI traffic.
            fields[JsonNamingPolicy.CamelCase.ConvertName(property.Name)] =
                JsonSerializer.SerializeToNode(property.GetValue(action), UiConnections.JsonOptions);
        }

        return fields;
    }
}
