/*
 * Maps the UI's answers onto the pending user actions. Each logic looks the action up by the
 * contract's id through Answers and checks its type, then either sets the answer and hands the
 * action back with Respond, or changes it and resends the state with Change. A missing id, or one
 * naming an action of another type, gives an error that names the expected type. Several requests
 * share one action type and differ only in what they set: TokenRenewalAction serves password,
 * certificate, PIN and external renewal, and MfaAction serves code, FIDO2, FIDO2 PIN and push.
 * Only the client update request has a path that needs no pending action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's answers to the user actions of the session, found by their id.

public class RespondMotdContractLogic(MessageOfTheDayContract contract) : EmpowerContractLogic<MessageOfTheDayContract>(contract)
{
    /// <summary>
    /// Nothing is set; Respond only hands the action back.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(MessageOfTheDayContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<MessageOfTheDayAction>(statusProvider, contract.Id);
}

/// <summary>
/// Acknowledges a gateway's message or the password expiry warning.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// The id is looked up twice: once here to choose the type, then again inside Respond. An
    /// action of neither type goes down the DisplayMessageAction path, so its error names
    /// DisplayMessageAction.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        statusProvider.GetUserActionFromId(contract.Id ?? "") is PasswordExpirationAction
            ? Answers.Respond<PasswordExpirationAction>(statusProvider, contract.Id)
            : Answers.Respond<DisplayMessageAction>(statusProvider, contract.Id);
}

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<UnsupportedShortcutAction>(statusProvider, contract.Id);
}

/// <summary>
/// Chooses one action of a group of alternatives.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : EmpowerContractLogic<UserActionContract>(contract)
{
    /// <summary>
    /// Change, not Respond: the action stays pending, and the resent state shows the UI which
    /// alternative is active.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(UserActionContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Change<UserAction>(statusProvider, contract.Id, action => action.Activate());
}

public class DeactivateActionContractLogic(UserActionContract contract) : EmpowerContractLogic<UserActionContract>(contract)
{
    /// <summary>
    /// Same effect as the back request below; both only deactivate the action and resend the state.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(UserActionContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Change<UserAction>(statusProvider, contract.Id, action => action.Deactivate());
}

/// <summary>
/// The UI went back from the chosen action to the group's choice.
/// </summary>
public class RespondUserActionBackLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Change<UserAction>(statusProvider, contract.Id, action => action.Deactivate());
}

public class RespondReasonContractLogic(RespondReasonContract contract) : EmpowerContractLogic<RespondReasonContract>(contract)
{
    /// <summary>
    /// Answers.Respond sets the reason before it calls Respond, so the handler already sees the
    /// reason.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondReasonContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<ReasonAction>(statusProvider, contract.Id, action => action.Reason = contract.Reason);
}

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : EmpowerContractLogic<RespondCredentialsContract>(contract)
{
    /// <summary>
    /// Unlike the sign-in prompt, the password is passed on as the contract holds it.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondCredentialsContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<TokenRenewalAction>(statusProvider, contract.Id, action => action.Password = contract.Password);
}

/// <summary>
/// Renews with the certificate's cached PIN or one that needs none.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// No values are set; the renewal works with what the action already holds.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<TokenRenewalAction>(statusProvider, contract.Id);
}

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : EmpowerContractLogic<RespondCertificatePinContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondCertificatePinContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<TokenRenewalAction>(statusProvider, contract.Id, action => action.Pin = contract.Pin);
}

/// <summary>
/// Starts the sign-in at the external provider; its link goes to the UI.
/// </summary>
public class RespondRenewExternalContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<TokenRenewalAction>(statusProvider, contract.Id);
}

public class RespondMfaContractLogic(RespondMfaContract contract) : EmpowerContractLogic<RespondMfaContract>(contract)
{
    /// <summary>
    /// The code goes into Otp; the FIDO2 and push variants below use the same MfaAction.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondMfaContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<MfaAction>(statusProvider, contract.Id, action => action.Otp = contract.Pin);
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<MfaAction>(statusProvider, contract.Id);
}

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : EmpowerContractLogic<RespondMfaContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondMfaContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<MfaAction>(statusProvider, contract.Id, action => action.Fido2Pin = contract.Pin);
}

public class RespondMfaPushContractLogic(UserActionContract contract) : EmpowerContractLogic<UserActionContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(UserActionContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<MfaAction>(statusProvider, contract.Id);
}

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : EmpowerContractLogic<RespondCredentialsContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondCredentialsContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<EnterPasswordCredentialsAction>(statusProvider, contract.Id, action => action.Password = contract.Password);
}

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<EnterPasswordCertificateAction>(statusProvider, contract.Id);
}

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract)
    : EmpowerContractLogic<RespondCertificatePinContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondCertificatePinContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<EnterPasswordCertificatePinAction>(statusProvider, contract.Id, action => action.Pin = contract.Pin);
}

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<EnterPasswordExternalAction>(statusProvider, contract.Id);
}

/// <summary>
/// Goes back to the group's first profile.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// The handler reads Accepted after Respond: true here, false for the cancel request below.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<ReconnectFallbackProfileAction>(statusProvider, contract.Id, action => action.Accepted = true);
}

/// <summary>
/// Stays on the fallback profile; the offer goes away.
/// </summary>
public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<ReconnectFallbackProfileAction>(statusProvider, contract.Id, action => action.Accepted = false);
}

public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract)
    : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Respond<ProfileConfigurationUpdateAction>(statusProvider, contract.Id);
}

/// <summary>
/// Accepts the pending client update; with none pending (e.g. outside a session) starts the
/// downloaded update directly and answers its error, if any.
/// </summary>
public class RespondClientUpdateContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Takes the first pending update action; the property pattern fails on null, which leads
        // to the direct start below.
        if (statusProvider.GetPendingConsumerActions().OfType<NewClientUpdateAction>().FirstOrDefault() is { } action)
        {
            action.Respond();
            return Answers.Done;
        }

        // Blocks until the update has started or failed. Example: a failure with a null error
        // answers "The update did not start.".
        var (succeeded, error) = statusProvider.StartUpdatingAsync().GetAwaiter().GetResult();
        return succeeded ? Answers.Done : EmpowerJsonRpcResult.CreateError(error?.Message ?? "The update did not start.");
    }
}
