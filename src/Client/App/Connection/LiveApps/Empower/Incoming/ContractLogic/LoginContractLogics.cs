/*
 * Turns the UI's sign-in requests into work on the pending sign-in prompt. Most logics check the
 * prompt's type through Answers.Submit, set the contract's values on it and submit it; they answer
 * an error when no prompt of that type is pending. Cancel and remove-error requests act on the
 * prompt without submitting, and cancel-auto-login goes to the session's action center instead.
 * Run hands over loginAction and actionCenter with null-forgiving operators, so each logic either
 * tests them or leaves the test to Submit.
 */
using System.Security;
using System.Text;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's answers to the pending sign-in prompt.

/// <summary>
/// Answers whether a sign-in prompt was there to clear.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The prompt may be null here; the state is sent anyway, and the result tells the UI
        // whether a prompt was found.
        loginAction?.RemoveErrorMessage();
        statusProvider.SendCurrentState();
        return EmpowerJsonRpcResult.CreateResult(loginAction != null);
    }
}

/// <summary>
/// A UI with a crypto key sends its password encrypted; nothing here knows that encryption, so such
/// a sign-in is refused.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey)
    : EmpowerContractLogic<LoginCredentialsContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginCredentialsContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        cryptoKey != null
            ? EmpowerJsonRpcResult.CreateError("Encrypted credentials are not supported.")
            : Answers.Submit<CredentialsLoginAction>(loginAction, action =>
            {
                action.Username = contract.Username;
                // The password's UTF-8 bytes are wrapped in SecureBytes.
                action.Password = new SecureBytes(Encoding.UTF8.GetBytes(contract.Password));
                action.RememberMe = contract.RememberMe;
                action.UseStoredCredentials = contract.UseStoredCredentials;
            });
}

public class LoginSamlContractLogic(LoginSamlContract contract) : EmpowerContractLogic<LoginSamlContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginSamlContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<ExternalLoginAction>(loginAction, action =>
        {
            action.LiveAppInstance = contract.LiveAppInstance;
            action.SwitchUser = contract.SwitchUser;
        });
}

public class LoginCertificateContractLogic(LoginCertificateContract contract) : EmpowerContractLogic<LoginCertificateContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginCertificateContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<CertificateLoginAction>(loginAction, action => action.SetCertificateThumbprint(contract.Thumbprint ?? ""));
}

/// <summary>
/// The PIN of the chosen certificate, or with CancelPin the PIN prompt closed.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : EmpowerContractLogic<LoginCertificateContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginCertificateContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<CertificateLoginAction>(loginAction, action =>
        {
            // A cancelled PIN prompt wins: the contract's PIN is not read, and the prompt is still
            // submitted.
            if (contract.CancelPin)
            {
                action.SetCancelPin();
                return;
            }

            // The PIN is copied character by character into a SecureString and then made
            // read-only; a missing PIN gives an empty one.
            var pin = new SecureString();
            foreach (var character in contract.Pin ?? "")
            {
                pin.AppendChar(character);
            }

            pin.MakeReadOnly();
            action.Pin = pin;
        });
}

/// <summary>
/// Lists the certificates again.
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : EmpowerContractLogic<LoginCertificateContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginCertificateContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<CertificateLoginAction>(loginAction, action => action.Refresh = contract.Refresh);
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : EmpowerContractLogic<LoginMfaCodeContract>(contract)
{
    /// <summary>
    /// The code, FIDO2, FIDO2 PIN and push logics all submit the same OnBoardingOtpAction and
    /// differ only in the field they set: the code goes into Otp, the PIN into Fido2Pin, and
    /// nothing is set for the key or for push.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<OnBoardingOtpAction>(loginAction, action => action.Otp = contract.Pin);
}

/// <summary>
/// The security key answers the challenge; no input from the UI.
/// </summary>
public class LoginMfaFido2ContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<OnBoardingOtpAction>(loginAction);
}

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : EmpowerContractLogic<LoginMfaCodeContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<OnBoardingOtpAction>(loginAction, action => action.Fido2Pin = contract.Pin);
}

/// <summary>
/// Starts the push and waits for the user to accept it on the phone.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Submit<OnBoardingOtpAction>(loginAction);
}

public class CancelAutoLoginContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The action center can be null when no session exists, so it is tested before use.
        if (actionCenter == null)
        {
            return EmpowerJsonRpcResult.CreateError("No session to cancel an automatic sign-in in.");
        }

        actionCenter.CancelAutoLogin();
        return Answers.Done;
    }
}

/// <summary>
/// Stops the sign-in that runs; the prompt comes back.
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The type pattern also fails on null; Cancel belongs to LoginAction, so a prompt of
        // another ILoginAction type gives the error too.
        if (loginAction is not LoginAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No sign-in to cancel.");
        }

        action.Cancel();
        return Answers.Done;
    }
}
