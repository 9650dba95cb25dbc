using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// What the contract logics share: finding the action a request answers and turning the outcome
/// into the UI's result.
/// </summary>
internal static class Answers
{
    public static EmpowerJsonRpcResult Done => EmpowerJsonRpcResult.CreateResult(true);

    /// <summary>
    /// Does what the request asks with the pending action of that id and type.
    /// </summary>
    public static EmpowerJsonRpcResult With<T>(StatusProvider statusProvider, string? id, Action<T> act) where T : class
    {
        if (statusProvider.GetUserActionFromId(id ?? "") is not T action)
        {
            return EmpowerJsonRpcResult.CreateError($"No pending {typeof(T).Name} with id '{id}'.");
        }

        act(action);
        return Done;
    }

    /// <summary>
    /// Changes the pending action of that id and type and sends the state that shows the change.
    /// </summary>
    public static EmpowerJsonRpcResult Change<T>(StatusProvider statusProvider, string? id, Action<T> change) where T : class =>
        With<T>(statusProvider, id, action =>
        {
            change(action);
            statusProvider.SendCurrentState();
        });

    /// <summary>
    /// Sets the answer on the pending action of that id and type and hands it back to its handler.
    /// </summary>
    public static EmpowerJsonRpcResult Respond<T>(StatusProvider statusProvider, string? id, Action<T>? answer = null)
        where T : class, IUserAction =>
        With<T>(statusProvider, id, action =>
        {
            answer?.Invoke(action);
            action.Respond();
        });

    /// <summary>
    /// Submits the pending sign-in prompt of that type with the answer set on it.
    /// </summary>
    public static EmpowerJsonRpcResult Submit<T>(ILoginAction? loginAction, Action<T>? answer = null) where T : LoginAction
    {
        if (loginAction is not T action)
        {
            return EmpowerJsonRpcResult.CreateError($"No pending {typeof(T).Name}.");
        }

        answer?.Invoke(action);
        action.SubmitWithProcessingAsync().GetAwaiter().GetResult();
        return Done;
    }

    /// <summary>
    /// Waits for the task; a failure with a message for the user becomes the UI's error.
    /// </summary>
    public static EmpowerJsonRpcResult Result<T>(Task<T> task, Func<T, object?> result)
    {
        try
        {
            return EmpowerJsonRpcResult.CreateResult(result(task.GetAwaiter().GetResult()));
        }
        catch (ErrorMessageException e)
        {
            return EmpowerJsonRpcResult.CreateError(e.Message);
        }
    }
}
