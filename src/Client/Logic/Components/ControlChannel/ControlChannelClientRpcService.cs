/*
 * Receives calls that the gateway initiates on the control channel and forwards them to an
 * IControlChannelRemedyEvents receiver. Most methods take the raw params object as a JsonNode,
 * convert it to a contract with ConvertToContract, log it, and build the object the receiver
 * expects. A payload that deserializes to null is rejected back to the gateway with JSON-RPC error
 * -32600. The one-of method fans a group of remedy actions out to the same receiver handlers as
 * the single-action methods, tagging each with the group id. The send-logs method turns receiver
 * failures into remote errors that reach the gateway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService
{
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver) => _receiver = receiver;

    /// <summary>
    /// UseSingleObjectParameterDeserialization hands the whole params object to this one JsonNode
    /// parameter instead of binding its properties by name.
    /// </summary>
    [StreamJsonRpc.JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        var contract = ConvertToContract<GatewayConfigRelayContract>(node);

        Log.Debug(
            $"Received gateway config relay with '{contract.Gateways.Count}' gateways");

        _receiver.HandleGatewayConfigRelay(
            new GatewayConfigRelay(contract.Gateways));
    }

    [StreamJsonRpc.JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);

        Log.Debug(
            $"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");

        // Actions are handled in order, and each handler is awaited before the next starts. An
        // action whose Type matches no case is skipped without a log entry.
        foreach (var remedyAction in contract.Actions)
        {
            switch (remedyAction.Type)
            {
                case "display-message":
                    await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(
                        remedyAction.Message, remedyAction.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                    // The OTP case parses ProviderId with new Guid, which throws on a string that
                    // is not a GUID. The password case passes ProviderId unparsed, and the reason
                    // case uses Guid.Empty. Every action in the group takes the group's
                    // DisplayName instead of going through ParseRemedyName.
                    await _receiver.HandleOtpAsync(new RemedyOtp(remedyAction.Message,
                        new RemedyProperties(remedyAction.ClaimSuffix, new Guid(remedyAction.ProviderId), contract.DisplayName),
                        remedyAction.ActionIdentifier, contract.GroupId));
                    break;
                case "password-authentication":
                    await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(remedyAction.Message,
                        new RemedyProperties(remedyAction.ClaimSuffix, remedyAction.ProviderId, contract.DisplayName),
                        remedyAction.ActionIdentifier, contract.GroupId));
                    break;
                case "reason":
                    await _receiver.HandleReasonAsync(new RemedyReason(remedyAction.Message,
                        new RemedyProperties(remedyAction.ClaimSuffix, Guid.Empty, contract.DisplayName),
                        remedyAction.ActionIdentifier, contract.GroupId));
                    break;
            }
        }
    }

    [StreamJsonRpc.JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);

        Log.Debug($"Display Message '{contract.Message}'");

        // A null group id is what separates a standalone action from one delivered in a one-of
        // group.
        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
    }

    [StreamJsonRpc.JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);

        Log.Debug($"On Otp '{contract.ProviderId}'");

        // The ProviderId must parse as a GUID, or the exception is thrown before the receiver is
        // called.
        await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [StreamJsonRpc.JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);

        Log.Debug($"On EnterPassword '{contract.Message}'");

        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [StreamJsonRpc.JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);

        Log.Debug($"On Reason '{contract.Message}'");

        await _receiver.HandleReasonAsync(new RemedyReason(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
            contract.ActionIdentifier, null));
    }

    [StreamJsonRpc.JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);

        Log.Debug($"On Token renewal notification '{contract.Id}'");

        _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [StreamJsonRpc.JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);

        Log.Debug($"On Token revocation notification '{contract.Id}'");

        _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [StreamJsonRpc.JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);

        Log.Debug($"On Session removed notification '{contract.Reason}'");

        _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without the single-object flag, StreamJsonRpc binds the params to the apps dictionary
    /// itself, so ConvertToContract and its -32600 rejection do not apply here.
    /// </summary>
    [StreamJsonRpc.JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The dictionary is serialized only when debug logging is on, so the cost is skipped
        // otherwise.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        }

        _receiver.HandleAppUpdate(new AppsContract
        {
            Apps = apps
        });
    }

    [StreamJsonRpc.JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            // Logged before conversion, so a payload that fails to convert still appears in the
            // debug log.
            Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);

        try
        {
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            // A receiver that lacks log collection is reported with code -33000, and any other
            // failure with -32000 plus its message. This lets the gateway tell the two cases
            // apart.
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception e)
        {
            Log.Error("Failed to collect logs. " + e);
            throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, null);
        }
    }

    private static string ParseRemedyName(RemedyContract contract)
    {
        // Name wins when non-empty; for example, Name "" with DisplayName "Portal" yields
        // "Portal".
        return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // The empty property pattern matches only non-null results, so a JSON null payload reaches
        // the -32600 error. A payload whose shape does not fit T makes Deserialize throw a
        // JsonException, which propagates unchanged.
        if (node.Deserialize<T>() is { } model)
        {
            return model;
        }

        Log.Warn("Failed to convert control channel contract.");

        throw new RemoteInvocationException("Invalid request", -32600, null);
    }
}
