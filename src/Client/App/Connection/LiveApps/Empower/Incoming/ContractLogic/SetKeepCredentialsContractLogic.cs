/*
 * Applies an incoming set-keep-credentials contract. Its boolean goes straight to the status
 * provider, and the JSON-RPC reply is a true result, since this path has no validation or failure
 * branch.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract)
    : EmpowerContractLogic<SetKeepCredentialsContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetKeepCredentialsContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetKeepCredentials(contract.KeepCredentials);
        // The reply is true whatever value the flag carried.
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
