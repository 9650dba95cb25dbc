using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's requests against the current session; an error a request ends with goes back to
/// the UI as a JSON-RPC error.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider)
{
    public const int ErrorCode = -32000;

    public Task<object?> ContractResponseAsync<T>(EmpowerContractLogic<T> logic) where T : class
    {
        var result = logic.Run(statusProvider.GetPendingConsumerActions().FindFirstLoginAction(), statusProvider,
            statusProvider.ActionCenter as IActionCenterSession);
        if (result.Error != null)
        {
            throw new RemoteInvocationException(result.Error, ErrorCode, (object?)null);
        }

        return Task.FromResult(result.Result);
    }

    public void Logout() => statusProvider.Logout(false);

    public Task SuspendAsync() => statusProvider.SuspendAsync();

    public void Resume() => statusProvider.Resume();

    public void Shutdown() => statusProvider.Shutdown();
}
