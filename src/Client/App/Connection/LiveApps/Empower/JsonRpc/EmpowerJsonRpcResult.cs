namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

/// <summary>
/// What a UI request answers: a result, or an error the UI shows.
/// </summary>
public class EmpowerJsonRpcResult
{
    private EmpowerJsonRpcResult(object? result, string? error)
    {
        Result = result;
        Error = error;
    }

    public object? Result { get; }

    public string? Error { get; }

    public static EmpowerJsonRpcResult CreateResult(object? result) => new(result, null);

    public static EmpowerJsonRpcResult CreateError(string error) => new(null, error);
}
