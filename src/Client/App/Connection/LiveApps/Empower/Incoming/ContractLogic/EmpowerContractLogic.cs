using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// What one UI request does with its contract, the pending sign-in prompt and the current session's
/// action center (either may be null).
/// </summary>
public abstract class EmpowerContractLogic<T>(T contract) where T : class
{
    public EmpowerJsonRpcResult Run(ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter) =>
        Process(contract, loginAction!, statusProvider, actionCenter!);

    protected abstract EmpowerJsonRpcResult Process(T contract, ILoginAction loginAction, StatusProvider statusProvider,
        IActionCenterSession actionCenter);
}
