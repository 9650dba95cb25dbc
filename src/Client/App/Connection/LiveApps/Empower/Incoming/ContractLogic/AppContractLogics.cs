using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's requests about the apps and entitlements of the session.

/// <summary>
/// Opens an app shortcut: a web link goes to the UI to open; any other kind of link cannot be
/// opened here, which the session answers with the unsupported-shortcut action. Answers whether it
/// was opened.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : EmpowerContractLogic<AppTriggeredContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        var shortcut = statusProvider.AppShortcutStore.Shortcuts.FirstOrDefault(app => app.Id == contract.Id);
        if (shortcut == null || actionCenter == null)
        {
            return EmpowerJsonRpcResult.CreateError($"No app '{contract.Id}'.");
        }

        var web = Uri.TryCreate(shortcut.Url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        if (web)
        {
            actionCenter.SendWeblink(shortcut.Url);
        }

        actionCenter.AppShortcutLaunchedAsync(shortcut.Url, shortcut.Source, web).GetAwaiter().GetResult();
        return EmpowerJsonRpcResult.CreateResult(web);
    }
}

/// <summary>
/// Opening an app is handed to the UI at once, so nothing runs here that could be cancelled.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : EmpowerContractLogic<AppCancelledContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(AppCancelledContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        Log.Debug($"App '{contract.Id}' cancelled in the UI; nothing to stop.");
        return Answers.Done;
    }
}

/// <summary>
/// The current session's entitlements by site.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        EmpowerJsonRpcResult.CreateResult(statusProvider.SessionDetailsHandler.GetEntitlementsContracts());
}
