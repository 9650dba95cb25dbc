using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Communication;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The client side of a gateway's control channel.
/// </summary>
public interface IControlChannelClient
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    /// <summary>
    /// A null token is not sent again.
    /// </summary>
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);

    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}

/// <summary>
/// A control-channel request under way.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// Completes with the gateway's answer or the error that replaced it.
    /// </summary>
    Task<AsyncRequestResult<bool>> Completion { get; }
}

/// <summary>
/// A request's params sent to a gateway, stamped with the client's API version.
/// </summary>
public interface IGatewayContract
{
    int Version { get; set; }
}

/// <summary>
/// What a gateway asks of the client over the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy);

    Task HandleOtpAsync(RemedyOtp remedy);

    Task HandleEnterPasswordAsync(RemedyEnterPassword remedy);

    Task HandleReasonAsync(RemedyReason remedy);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    void HandleAppUpdate(AppsContract apps);

    /// <exception cref="NotImplementedException">This client cannot collect logs.</exception>
    void HandleSendLogs(string id, string hostname);
}
