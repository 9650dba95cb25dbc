/*
 * Types of the control channel: a request handler whose completion task is finished by the
 * callback it hands out, the unreachable-sites body sent to a gateway, and records carrying what a
 * gateway asks of the client.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public record AsyncRequestResult<T>(T Result, Exception? Error);

public class ControlChannelRequestHandler(string debugName) : IControlChannelRequestHandler
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inside the
    /// callback that completes it.
    /// </summary>
    private readonly TaskCompletionSource<AsyncRequestResult<bool>> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<AsyncRequestResult<bool>> Completion => _completion.Task;

    /// <summary>
    /// The callback that completes the request with its result.
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateRequest() => (result, method) =>
    {
        Log.Debug(debugName.CreateCallerLog($"'{method}': {result.Result} {result.Error?.GetMessage()}"));
        // TrySetResult keeps only the first result; later calls are ignored instead of throwing.
        _completion.TrySetResult(result);
    };
}

/// <summary>
/// The sites the client cannot reach, for the gateway.
/// </summary>
public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; } = [];

    /// <summary>
    /// Stamped with the client's API version before sending.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; }
}

public record GatewayConfigRelay(List<JsonElement> Gateways);

public record RemedyDisplayMessage(string Message, string ActionIdentifier, string? GroupId);

public record RemedyOtp(string Message, RemedyProperties RemedyProperties, string ActionIdentifier, string? GroupId);

public record RemedyEnterPassword(string Message, RemedyProperties RemedyProperties, string ActionIdentifier, string? GroupId);

public record RemedyReason(string Message, RemedyProperties RemedyProperties, string ActionIdentifier, string? GroupId);

public record TokenRenewal(string Id, int TimeLeft);

public record TokenRevocation(string Id, string Reason, int TimeLeft);

public record SessionRemoved(string Reason);
