using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The UI's requests about profiles and settings.

public class SetProfileContractLogic(SetProfileContract contract) : EmpowerContractLogic<SetProfileContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // The answer is Done without checking that the name exists. RemoveProfileContractLogic
        // does check.
        statusProvider.SwitchProfile(contract.Profile);
        return Answers.Done;
    }
}

/// <summary>
/// Answers whether the profile was removed.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : EmpowerContractLogic<SetProfileContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        statusProvider.AppSettings.Setup.Profiles.FirstOrDefault(profile => profile.Name == contract.Profile) is { } found
            ? Answers.Result(statusProvider.SetupLogic.RemoveProfileAsync(found), removed => removed)
            : EmpowerJsonRpcResult.CreateError($"No profile '{contract.Profile}'.");
}

public class SetAutoStartContractLogic(SetAutoStartContract contract) : EmpowerContractLogic<SetAutoStartContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetAutoStart(contract.AutoStart);
        return Answers.Done;
    }
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : EmpowerContractLogic<SetAutoSamlContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetAutoSamlContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetAutoSaml(contract.AutoSaml);
        return Answers.Done;
    }
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : EmpowerContractLogic<SetPinCachingContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetPinCachingContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetPinCaching(contract.PinCaching);
        return Answers.Done;
    }
}

public class SetLocaleContractLogic(SetLocaleContract contract) : EmpowerContractLogic<SetLocaleContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetLocale(contract.Locale);
        return Answers.Done;
    }
}

/// <summary>
/// A web UI tells the device it runs on; the browser's version is the version passed on.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract)
    : EmpowerContractLogic<SetSystemInformationContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(SetSystemInformationContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Without browser details the version is "" and a default BrowserInformation is passed.
        statusProvider.SetSystemInformation(contract.Locale, contract.Os, contract.Browser?.Version ?? "", contract.DeviceId,
            contract.Browser ?? new BrowserInformation(), contract.Host);
        return Answers.Done;
    }
}

/// <summary>
/// Null error when the text is a profile link, else the reason.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : EmpowerContractLogic<UrlContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        statusProvider.SetupLogic.ValidateUrl(contract.Url) is { } error
            ? EmpowerJsonRpcResult.CreateError(error.Message)
            : Answers.Done;
}

/// <summary>
/// Adds and selects the profile of the link and answers its name; with AutoLogin the new profile
/// signs in by itself.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : EmpowerContractLogic<UrlContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        Answers.Result(statusProvider.SetupLogic.AddProfileFromUrlAsync(contract.Url), profile =>
        {
            // AutoLogin false leaves ShouldAutoLogin as it was rather than clearing it.
            if (contract.AutoLogin)
            {
                statusProvider.ShouldAutoLogin = true;
            }

            return profile.Name;
        });
}

public class AbortProfileSelectionContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.AbortProfileSelection();
        return Answers.Done;
    }
}

/// <summary>
/// The user approved this UI's session once a user signed in at the controller in it.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract)
    : EmpowerContractLogic<VerifyUserApprovalContract>(contract)
{
    protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, ILoginAction loginAction,
        StatusProvider statusProvider, IActionCenterSession actionCenter) =>
        EmpowerJsonRpcResult.CreateResult(statusProvider.SessionDetailsHandler.SessionDetails.Username != null);
}
