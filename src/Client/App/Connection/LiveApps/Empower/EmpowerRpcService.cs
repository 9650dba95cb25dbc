/*
 * Routes calls from a UI peer into the client's login, profile and session logic, with one public
 * method per remote operation. Most methods wrap their arguments in a contract object, pair it
 * with a matching contract-logic object, and await incomingContractLogic.ContractResponseAsync,
 * returning whatever object that call produces. A few methods instead call StatusProvider or
 * incomingContractLogic directly, and these return nothing or a string. The statusProvider
 * argument goes to the EmpowerRpcServiceHandshake base and is read back here through
 * StatusProvider. Methods that call NotAllowedOnWeb reject the request when the service was built
 * with isWeb set, throwing a RemoteInvocationException before any contract work starts.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;
using Log = Shared.Debug.Log;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The primary constructor captures three values. incomingContractLogic receives every contract.
/// isWeb drives the NotAllowedOnWeb gate. liveAppInstance is stamped into both SAML login
/// contracts. isWeb is fixed at construction and is separate from
/// StatusProvider.AppSettings.ClientType, which readyAsync checks, so the two notions of "web" can
/// disagree.
/// </summary>
public class EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance)
    : EmpowerRpcServiceHandshake(statusProvider)
{
    /// <summary>
    /// Reports readiness to StatusProvider first, and only then may clear a pending login error.
    /// The call therefore reaches StatusProvider even on web clients, and the login-error removal
    /// sees state that already reflects the ready parameters. With no arguments, autoLogin is true
    /// and storedSettingsBlob is null.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams
        {
            AutoLogin = autoLogin,
            StoredSettingsBlob = storedSettingsBlob,
        });

        // This checks the client type from app settings, not the isWeb constructor flag. The
        // contract response is awaited but discarded, because readyAsync returns a plain Task. The
        // work is the same as removeLoginErrorAsync, done automatically for web clients.
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
            await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Like most methods here, the return value is the object from ContractResponseAsync, passed to
    /// the caller unchanged.
    /// </summary>
    public async Task<object?> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    /// <summary>
    /// Removal reuses SetProfileContract, so the profile name travels in the same shape as
    /// setProfileAsync. The logic type alone decides between setting and removing.
    /// </summary>
    public async Task<object?> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // The web gate runs after the debug log, so rejected web calls still leave a log line
        // before the exception.
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    public async Task<object?> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
    }

    public async Task<object?> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return await incomingContractLogic.ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })).ConfigureAwait(false);
    }

    public async Task<object?> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
    }

    /// <summary>
    /// The unused optional string parameter lets a caller pass one placeholder argument or none.
    /// The same pattern appears on the other argument-free operations below.
    /// </summary>
    public async Task<object?> verifyUserApprovalAsync(string? _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return await incomingContractLogic.ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// This uses the same SetMimeUrlContractLogic as setMimeUrlAsync but leaves AutoLogin unset on
    /// the UrlContract. The two methods differ only in that flag.
    /// </summary>
    public async Task<object?> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    /// <summary>
    /// Validation shares UrlContract with the two setters. Only the logic type selects validation
    /// instead of applying the URL.
    /// </summary>
    public async Task<object?> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    public async Task<object?> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
    }

    public async Task<object?> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");
        return await incomingContractLogic.ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the username is logged; the password goes into the contract and is never written to the
    /// log.
    /// </summary>
    public async Task<object?> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        Log.Debug($"LoginCredentials with username '{username}'");
        // Unlike the other contract-logic objects, this one also receives
        // StatusProvider.AppSettings.CryptoKey, which the credential logic is given alongside the
        // contract.
        return await incomingContractLogic.ContractResponseAsync<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// Both SAML entry points build LoginSamlContract with this service's liveAppInstance. This one
    /// leaves SwitchUser unset, so it differs from switchUserExternalAsync only in that flag.
    /// </summary>
    public async Task<object?> loginSamlAsync(string? _ = null)
    {
        Log.Debug("LoginSaml");
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { LiveAppInstance = liveAppInstance, })).ConfigureAwait(false);
    }

    public async Task<object?> switchUserExternalAsync(string? _ = null)
    {
        Log.Debug("SwitchUserExternal");
        // This uses the same logic type as loginSamlAsync; SwitchUser = true is the only
        // difference between the two requests.
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = liveAppInstance })).ConfigureAwait(false);
    }

    /// <summary>
    /// The thumbprint is passed on but deliberately left out of the debug message.
    /// </summary>
    public async Task<object?> loginCertificateAsync(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint })).ConfigureAwait(false);
    }

    /// <summary>
    /// PIN entry and PIN cancellation share LoginCertificatePinContractLogic and
    /// LoginCertificateContract. Entry sets Pin; cancellation (below) sets only CancelPin.
    /// </summary>
    public async Task<object?> loginCertificatePinAsync(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object?> loginCertificatePinCancelAsync(string? _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true })).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh goes through LoginCertificateRefreshLogic with Refresh = true on the same
    /// certificate contract type used for thumbprint and PIN calls.
    /// </summary>
    public async Task<object?> loginCertificateRefreshAsync(string? _ = null)
    {
        Log.Debug("loginCertificateRefresh");
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true })).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaCodeAsync(string pin)
    {
        Log.Debug("LoginMfaCode");
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// The FIDO2 start and push MFA requests carry no data, so they send an EmptyContract. The
    /// FIDO2 PIN step reuses LoginMfaCodeContract with Pin set.
    /// </summary>
    public async Task<object?> loginMfaFido2Async(string? _ = null)
    {
        Log.Debug("LoginMfaFido2");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaPushAsync(string? _ = null)
    {
        Log.Debug("LoginMfaPush");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the same request readyAsync issues automatically for web clients, exposed here so
    /// the caller can clear the error explicitly.
    /// </summary>
    public async Task<object?> removeLoginErrorAsync(string? _ = null)
    {
        Log.Debug("removeLoginError");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
    }

    public async Task<object?> abortProfileSelectionAsync(string? _ = null)
    {
        Log.Debug("AbortProfileSelection");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object?> cancelAutoLoginAsync(string? _ = null)
    {
        Log.Debug("CancelAutoLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object?> cancelLoginAsync(string? _ = null)
    {
        Log.Debug("CancelLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Logout is synchronous and returns nothing; the caller gets no contract response. The
    /// parameter a is ignored.
    /// </summary>
    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// Suspend, resume and quit are all gated for web. Only suspend is awaited; resume and quit
    /// call incomingContractLogic synchronously.
    /// </summary>
    public async Task suspendAsync(string? _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    public void resume(string? a = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info rather than Debug. On web, the gate throws before Shutdown is reached.
    /// </summary>
    public void quit(string? a = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// The id identifies which message-of-the-day item is being answered; the value is passed
    /// through unchanged in MessageOfTheDayContract.
    /// </summary>
    public async Task<object?> respondMotdAsync(string id)
    {
        Log.Debug($"respondMotd with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> activateUserActionAsync(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> deactivateUserActionAsync(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondMessageAsync(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondReasonAsync(string id, string reason)
    {
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");
        return await incomingContractLogic.ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason })).ConfigureAwait(false);
    }

    /// <summary>
    /// The password is placed in the contract but omitted from the log, which records only the id.
    /// </summary>
    public async Task<object?> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug($"RespondRenewCredentials with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewCertificateAsync(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The renewal flow has separate calls for credentials, certificate, certificate PIN and
    /// external renewal. Each sends the id back with a different logic type, and PIN and password
    /// variants add the secret to a dedicated contract.
    /// </summary>
    public async Task<object?> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewExternalAsync(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaFido2Async(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Push responses use UserActionContract instead of RespondGenericContract, which the other
    /// id-only respond calls use.
    /// </summary>
    public async Task<object?> respondMfaPushAsync(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password })).ConfigureAwait(false);
    }

    /// <summary>
    /// Two overloads share this name. With one argument it builds the certificate response from a
    /// generic contract. With an id and pin it builds RespondCertificatePinContract for the PIN
    /// step. Both log the same message, so the log does not show which was used.
    /// </summary>
    public async Task<object?> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconnecting to and cancelling the fallback profile send the same RespondGenericContract
    /// shape. Only the logic type differs.
    /// </summary>
    public async Task<object?> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondReconnectFallbackProfile with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> respondClientUpdateAsync(string? _ = null)
    {
        Log.Debug("respondClientUpdate");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// The id is sent in the contract but not included in the log message.
    /// </summary>
    public async Task<object?> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// The log text says respondUserActionBack, so searching logs by the method name will not find
    /// these entries.
    /// </summary>
    public async Task<object?> triggerUserActionBackAsync(string id)
    {
        Log.Debug("respondUserActionBack");
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object?> appTriggeredAsync(string id)
    {
        Log.Debug($"appTriggered with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the only id-taking response where the id may be omitted. A call without arguments
    /// sends an AppCancelledContract whose Id is null, and the log line shows an empty id.
    /// </summary>
    public async Task<object?> appCancelledAsync(string? id = null)
    {
        Log.Debug($"respondAppCancelled with id: {id}");
        return await incomingContractLogic.ContractResponseAsync<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// This returns the string produced by StatusProvider.SaveLogsAsync directly, bypassing the
    /// contract pipeline. It is one of the few calls here with a typed result.
    /// </summary>
    public async Task<string> saveLogs(string? _ = null)
    {
        Log.Debug("saveLogs");
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    public async Task<object?> getEntitlementsAsync(string? _ = null)
    {
        Log.Debug("getEntitlements");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// browser may be null and is forwarded as given. host is sent in the contract but not logged,
    /// and the log records only locale, os and deviceId.
    /// </summary>
    public async Task<object?> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation? browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return await incomingContractLogic.ContractResponseAsync<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract { Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host })).ConfigureAwait(false);
    }

    /// <summary>
    /// This and the next two methods update StatusProvider synchronously, return nothing, and are
    /// not gated by NotAllowedOnWeb.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        // The flag is always set to true here; no call in this class clears it.
        StatusProvider.SetNoIntroMessage(true);
    }
        
    /// <summary>
    /// Unlike the other operations, this one logs at Warn and calls
    /// StatusProvider.ReloadWebProfiles without the web gate.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// This guard returns silently when isWeb is false. On web it logs a warning and throws, so
    /// callers must invoke it before starting any work they want blocked. Each gated method above
    /// calls it right after its debug log and before touching incomingContractLogic.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!isWeb)
            return;
        Log.Warn("Web Client attempted an API that is not allowed.");
        // The exception carries the message "Not allowed" and error code -10 back to the caller.
        // The (object?) cast on null picks the constructor overload whose error data is a plain
        // object, leaving the data empty.
        throw new RemoteInvocationException("Not allowed", -10, (object?)null);
    }
}
