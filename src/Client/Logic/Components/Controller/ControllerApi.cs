/*
 * Wraps a lower-level controller core API with the client's token, certificate, secure-storage and
 * device-claims state, so callers work with whole flows instead of single requests. Authentication
 * (UpdateClaimsTokenAsync or ValidateOnBoardingOtpAsync) gets an authentication response and
 * passes it to HandlePostAuthenticationAsync. That method stores any on-boarding cookie, records
 * the data on the token provider and starts the device-claims update. UpdateEntitlementTokensAsync
 * then authorizes with the claims token plus the device-claims token. Several calls retry once
 * through MigrateNextCaCertificate when the controller's certificate fails with an invalid CA. The
 * cached claim lists set during authentication are reused by scheduled device-claim updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The API for communicating with the controller for user actions. Some of the methods are not thread safe.
/// </summary>
public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
{
    /// <summary>
    /// Collaborators injected through the constructor; every flow below reads the current claims
    /// token and CA certificate from these providers at call time instead of caching them.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ISecureStorage _secureStorage;
    private readonly ControllerCoreApi _coreApi;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ISystemInformationProvider _systemInformationProvider;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ICertificateProvider _certificateProvider;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly ITokenProvider _tokenProvider;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly Setup.Setup _setup;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly IDeviceClaimsHandler _deviceClaimsHandler;
    /// <summary>
    /// Last on-demand claims list, written only by RunDeviceClaimsUpdateAsync; it stays null until
    /// a first update, and StartScheduledDeviceClaimUpdateAsync passes whatever value it holds.
    /// </summary>
    private List<OnDemandClaimContract> _onDemandClaims;
    /// <summary>
    /// Last device script checksum list, kept together with _onDemandClaims for scheduled updates.
    /// </summary>
    private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

    /// <summary>
    /// Raised only from UpdateEntitlementTokensAsync, when authorization returned no tokens but
    /// carried admin-controlled, forced profile settings.
    /// </summary>
    public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

    /// <summary>
    /// No controller URL or CA certificate is passed here; the core API gets those later through
    /// Initialize or Reinitialize.
    /// </summary>
    public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
        ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
        IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        // Plain assignments; the core API is the only collaborator this class creates itself.
        _secureStorage = secureStorage;
        _systemInformationProvider = systemInformationProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider = tokenProvider;
        _setup = setup;
        _deviceClaimsHandler = deviceClaimsHandler;
        _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
    }

    /// <summary>
    /// Gets whether the controller API is initialized.
    /// </summary>
    public bool IsInitialized => _coreApi.IsInitialized;

    /// <summary>
    /// Only the core API and the device claims handler are cleaned up; the cached claim lists keep
    /// their values.
    /// </summary>
    public void CleanUp()
    {
        _coreApi.CleanUp();
        _deviceClaimsHandler.CleanUp();
    }

    public void ResetConnection() => _coreApi.ResetConnection();

    /// <summary>
    /// Takes the CA certificate explicitly, whereas Reinitialize reads the provider's current one;
    /// MigrateNextCaCertificate also calls the core Initialize directly with the next CA.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate) => 
        _coreApi.Initialize(controllerUrl, caCertificate);

    /// <summary>
    /// Reinitializes the fetcher with a different controller URL.
    /// </summary>
    public void Reinitialize(ControllerUrl controllerUrl, int apiVersion) =>
        _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);

    /// <summary>
    /// Retrieves an identity provider info by its name.
    /// </summary>
    public ProviderNameObject FetchIdentityProviderByName(string name) => 
        _coreApi.GetIdentityProviderByName(name);

    /// <summary>
    /// Retrieves an identity provider info by its identifier.
    /// </summary>
    public ProviderNameObject FetchIdentityProviderById(Guid id) => 
        _coreApi.GetIdentityProviderById(id);
    
    /// <summary>
    /// Start refreshing internal device scripts.
    /// </summary>
    /// <param name="onDemandClaims">On-demand Claims configured in the appliance.</param>
    /// <param name="deviceScriptChecksums">Device scripts and respective SHA256 hashes configured in the appliance.</param>
    /// <param name="downloadFunction">Function for downloading version files that calls the controller.</param>
    public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        // The lists are cached before the await, so a later scheduled update reuses them even if
        // this update throws.
        _onDemandClaims = onDemandClaims;
        _deviceScriptChecksums = deviceScriptChecksums;
        await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
    }
    
    public async Task StartScheduledDeviceClaimUpdateAsync()
    {
        // Repeats the last update with the cached lists.
        Log.Debug("Starting a scheduled device claim update");
        // The lambda reads _tokenProvider.ClaimsToken when a download happens, so it uses the
        // claims token current at that time.
        await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums, scriptsToDownload =>
            _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
    }
    
    /// <summary>
    /// Authenticates the user and updates the claims token. Also it updates the on-demand claims and the device scripts.
    /// </summary>
    /// <returns>If there is a password warning.</returns>
    /// <exception cref="HttpAuthException">When the authentication with this method fails.</exception>
    public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
    {
        Log.Info("Retrieving claims token.");
        // The cookie key is derived from the CA certificate, the provider and the device info; it
        // can be null, and then no cookie is sent.
        var caCert = _certificateProvider.CaCertificate;
        var onBoardingKey =
            ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, _systemInformationProvider.DeviceInfo);
        string onBoardingCookie = null;
        if (onBoardingKey != null)
        {
            Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
            onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
            // An empty stored value is turned into null, so the core API only ever sees null for
            // "no cookie".
            if (string.IsNullOrEmpty(onBoardingCookie))
            {
                Log.Info("No on-boarding cookie found.");
                onBoardingCookie = null;
            }
            else
            {
                Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
            }
        }

        // Synchronous request; the existing claims token is passed along with the optional cookie.
        var authenticationResponse =
            _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
        // The key, possibly null, is handed on so the response handler can derive one from the
        // returned username.
        var response = await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);
        // The provider's token is discarded only after handling succeeded; if the request or the
        // handling throws, the token is kept.
        provider.DiscardToken();
        return response;
    }

    /// <summary>
    /// Authorizes the user and updates the entitlement tokens.
    /// </summary>
    public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
    {
        Log.Info("Retrieving entitlement tokens.");
        // Authorization combines the user's claims token with the device-claims token produced by
        // the last device claims update.
        var authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

        // A non-empty token list is the success case, and only then is the authorization data
        // stored on the token provider.
        if (authorizationData.Tokens.Count > 0)
        {
            Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
            // A sorted set lists each policy once in alphabetical order: sites with policies {b,
            // a} and {a} log "Policies: a, b".
            var policies = new SortedSet<string>();
            foreach (var siteInfo in authorizationData.SiteEntitlements)
            {
                Log.Info(siteInfo.ToEntitlementLogString());
                policies.UnionWith(siteInfo.Entitlements.SelectMany(entitlement => entitlement.PolicyNames)
                    .ToHashSet());
            }

            Log.Info("Policies: " + string.Join(", ", policies));

            var rules = authorizationData.RingfenceRules;
            // The property pattern also covers a null rules list, which logs nothing.
            if (rules is { Count: > 0 })
            {
                Log.Info($"{rules.Count} Ringfence Rules are received.");
            }
            
            var proxyAutoConfig = authorizationData.ProxyAutoConfigUrl;
            if (!string.IsNullOrEmpty(proxyAutoConfig))
            {
                // When the flag is true the inserted word is empty, giving "It will  persist";
                // when false it reads "It will not persist".
                var willItPersist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                Log.Info($"Proxy Auto Config '{proxyAutoConfig}' is received." + 
                         $" It will {willItPersist} persist.");
            }
            
            var trustedNetworkCheck = authorizationData.TrustedNetworkCheckDnsSuffix;
            if (!string.IsNullOrEmpty(trustedNetworkCheck))
            {
                Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheck}' is received.");
            }

            var clientSettings = authorizationData.ClientSettings;
            if (clientSettings != null)
            {
                Log.Info($"Client settings received: {clientSettings}");
            }

            var profileSettings = authorizationData.ProfileSettings;
            if (profileSettings != null)
            {
                Log.Info($"Profile configuration received: {profileSettings}");
            }

            var helpUrl = authorizationData.HelpUrl;
            if (!string.IsNullOrEmpty(helpUrl))
            {
                Log.Info("Custom help URL received: " + helpUrl);
            }

            // Stored last, after all the logging, so readers of the token provider see the data
            // only on success.
            _tokenProvider.AuthorizationData = authorizationData;
        }
        else
        {
            // On failure no authorization data is stored, but admin-forced profile settings are
            // still forwarded to subscribers.
            var profileSettings = authorizationData.ProfileSettings;
            // Both flags must be true; null settings or either flag false skip the event.
            if (profileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info("Received profile configuration with authorization failure, usually triggered by" +
                         $" a Stop Policy: {profileSettings}");
                // Handlers are awaited; ConfigureAwait(false) keeps the continuation off the
                // captured context.
                await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, profileSettings)
                    .ConfigureAwait(false);
            }
        }

        // Runs in both branches: a claims token returned by the controller replaces the current
        // one whether or not entitlement tokens came back.
        if (authorizationData.ClaimsToken != null)
        {
            _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
        }

        return authorizationData;
    }

    /// <summary>
    /// Retrieves a VPN certificate.
    /// </summary>
    /// <exception cref="ControllerApiException">When retrieving the VPN certificate fails.</exception>
    public bool UpdateVpnCertificate()
    {
        Log.Info("Retrieving VPN certificate.");
        // A missing claims token or distinguished name marks the claims token expired and returns
        // false without calling the controller.
        var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
        if (string.IsNullOrEmpty(distinguishedName))
        {
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            return false;
        }
        // RetrieveVpnCertificate reads the claims token without a null check; the guard above is
        // what makes that hold.
        if (!RetrieveVpnCertificate())
        {
            Log.Warn("RetrieveVpnCertificate failed");
            return false;
        }

        return true;

    }
    
    /// <summary>
    /// Retrieves a VPN certificate through the certificate provider.
    /// </summary>
    private bool RetrieveVpnCertificate()
    {
        // No null check here; callers must ensure a claims token is present, as
        // UpdateVpnCertificate does.
        var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
        // The storage name combines controller URL and distinguished name, so each controller and
        // user pair has its own stored certificate.
        var controllerCertificateName =
            ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
        // Passes itself, which implements the VPN and CA certificate fetcher interfaces, together
        // with secure storage to the provider.
        return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, controllerCertificateName);
    }

    /// <summary>
    /// Handles the authentication response: stores a received on-boarding cookie and starts the device claims update.
    /// </summary>
    private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(
        AuthenticationData authenticationData, string onBoardingKey)
    {
        // When the caller had no key, one is derived from the returned token's username; the
        // result can still be null.
        onBoardingKey ??=
            ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                authenticationData.ClaimsToken.Info.Username, _systemInformationProvider.DeviceInfo);

        var response = new PostAuthenticationResponse();
        // A cookie is stored only when both the cookie and a key exist; otherwise any previously
        // stored cookie stays untouched.
        if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
        {
            Log.Info("A new on-boarding cookie received, storing");
            _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
        }

        // The password warning is the only content of the returned response; without one the
        // response is empty.
        if (authenticationData.PasswordWarning != null)
        {
            Log.Info("Password expiration warning received.");
            response.PasswordWarning = authenticationData.PasswordWarning;
        }

        Log.Info("Authentication succeeded." +
                 $" Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                 $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                 $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

        // Stored before the device claims update starts, so if the update throws, the token
        // provider already holds the new authentication data.
        _tokenProvider.AuthenticationData = authenticationData;

        // Here the download lambda captures the claims token from this response, not the token
        // provider's current one.
        await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
            scriptsToDownload =>
                _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

        return response;
    }

    /// <summary>
    /// Gets one retry, only when the certificate failure flags an invalid CA and a next CA was
    /// migrated; a second failure propagates.
    /// </summary>
    public ClaimsToken RefreshClaimsToken()
    {
        try
        {
            return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
        }
        catch (CertificateInvalidException e)
        {
            // `throw;` rethrows the original exception with its stack when migration is not
            // possible.
            if (!e.InvalidCa || !MigrateNextCaCertificate())
            {
                throw;
            }
            // Retry refreshing with the next CA certificate.
            return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
        }
    }

    /// <summary>
    /// Stores the CA certificate and reinitializes the fetcher with new controller that holds the new CA certificate.
    /// Also flags the VPN certificate for a forced update.
    /// Changed profiles are handled via <seealso cref="Setup.MigrateProfilesCaFingerprints(string, string)"/>.
    /// </summary>
    public bool MigrateNextCaCertificate()
    {
        // Switches the controller connection to the next stored CA certificate for the same host
        // and migrates storage to it.
        var controllerUrl = _coreApi.ControllerUrl;
        Log.Info(
            "SSL certificate of controller '" + controllerUrl.Url.Host + "' was not accepted." +
            " Trying the next CA certificate stored in the system.");
        // The next CA certificate is looked up by the controller's host name.
        var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
        if (string.IsNullOrEmpty(nextCaCertificate))
        {
            // With no next CA, the forced-update flag is reset and false is returned, which makes
            // the retrying callers rethrow.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info("No next CA certificate found.");
            return false;
        }

        // The connection is reinitialized with the next CA before any storage changes.
        _coreApi.Initialize(controllerUrl, nextCaCertificate);
        Log.Info("Next CA certificate is in use. Migrating storage.");
        // Order matters: the fingerprint migration and oldPrefix both read the provider's CA
        // certificate, which still holds the old CA until it is replaced below; moving that
        // assignment earlier would make old and new values equal.
        MigrateProfilesCaFingerprints(nextCaCertificate);
        var oldPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
        var newPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
        _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldPrefix, newPrefix);
        _certificateProvider.CaCertificate = nextCaCertificate;
        // The VPN certificate is flagged for a forced update, since it was issued under the old
        // CA.
        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        return true;
    }

    /// <summary>
    /// Errors are reported through the return value: false for a null seed or an IO or HTTP
    /// failure, with the failure logged; other exceptions propagate.
    /// </summary>
    public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
    {
        Log.Info($"Initializing OTP seed for {providerId}");
        otpSeed = null;
        try
        {
            // A password is sent only for credential providers; for others the null-conditional
            // yields null.
            otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, password: (identityProvider as CredentialProvider)?.Credentials.Password);
            if (otpSeed != null)
            {
                return true;
            }
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message);
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during OTP initialization has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Initializes on-boarding OTP seed with which the user needs to authenticate.
    /// </summary>
    /// <returns>The OTP seed, either: <see cref="InitialChallenge"/>, <see cref="RadiusChallenge"/>,
    /// <see cref="PushOtp"/> or null if user action was not returned by the controller.</returns>
    /// <exception cref="ErrorMessageException">If the connection or the request to the controller fails.</exception>
    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
    {
        // IO failures become ErrorMessageExceptions carrying the raw message, and HTTP failures
        // carry a generic internal error.
        Log.Info("Initializing on-boarding OTP seed.");
        try
        {
            // The retry runs inside the certificate catch block, so an IO or HTTP exception from
            // it is not caught by the sibling catch clauses and propagates unchanged.
            return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !MigrateNextCaCertificate())
            {
                throw;
            }
            // Retry with the next CA certificate.
            return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during on-boarding OTP seed initialization has failed." +
                      " Reason: " + e.Message);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Validates the on-boarding OTP with the controller and handles the authentication response.
    /// </summary>
    /// <param name="seed">If push this matches the transaction id</param>
    public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
        IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        Log.Info("Sending on-boarding OTP to controller.");

        try
        {
            // For a push seed that asks for the password, the credential password replaces the OTP
            // argument.
            if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider provider)
            {
                otp = provider.Credentials.Password;
            }

            // The RADIUS state is null unless the seed is a RadiusChallenge, and the timeout is 0
            // unless the seed carries one.
            var radiusState = (seed as RadiusChallenge)?.State;
            AuthenticationData authenticationResponse;
            try
            {
                authenticationResponse = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                    _systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
            }
            catch (CertificateInvalidException e)
            {
                // Same one-shot CA migration retry as in RefreshClaimsToken; HTTP exceptions from
                // the retry are still handled by the outer catch.
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }
                // Retry with the next CA certificate.
                authenticationResponse = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                    _systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
            }

            // The key is derived after the request, so after a CA migration it uses the newly
            // active CA certificate.
            var onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    identityProvider, _systemInformationProvider.DeviceInfo);
            // A cancel only counts when a key exists. The cookie is stored and null is returned,
            // the authentication data is not recorded, and the provider's token is not discarded.
            if (isCanceled.Invoke() && onBoardingKey != null)
            {
                Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP." +
                         " Discarding the authentication response but storing the on-boarding cookie.");
                // Store on-boarding key even when the OTP is canceled.
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
                return null;
            }

            Log.Info("Successfully on-boarded with OTP.");
            // Normal path: the response goes through the same post-authentication handling as
            // UpdateClaimsTokenAsync, then the provider's token is discarded.
            var response = await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);
            identityProvider.DiscardToken();
            return response;
        }
        catch (HttpException e)
            when (e is not HttpPreconditionFailedException)
        {
            string extraMessage = null;
            // On 401 the body is read as an authentication error; a Login failure type means the
            // initial authentication expired, so the token is discarded and the caller must log in
            // again.
            if (e.StatusCode == ResponseCode.HTTP_UNAUTHORIZED)
            {
                var errorContract = e.Body.ToObject<AuthenticationErrorContract>();
                if (errorContract.FailureType == nameof(RequestKind.Login))
                {
                    Log.Info("On-boarding OTP authentication has failed because" +
                             " the initial authentication has expired.");
                    identityProvider.DiscardToken();
                    throw new OnBoardingLoginException();
                }

                extraMessage = errorContract.Message;
            }

            var radiusState = (seed as RadiusChallenge)?.State;
            // With an active RADIUS challenge, a 401 or 500 asks the caller to restart the
            // challenge, carrying any message from the 401 body.
            if (!string.IsNullOrEmpty(radiusState) &&
                e.StatusCode is
                    ResponseCode.HTTP_UNAUTHORIZED or
                    ResponseCode.HTTP_INTERNAL_SERVER_ERROR)
            {
                throw new RadiusReinitializeException(e, extraMessage);
            }

            Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            // Statuses other than invalid input are rethrown as they are; only invalid input is
            // turned into a user-facing OTP error message.
            if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
            {
                throw;
            }

            var message = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true);
            throw new ErrorMessageException(message, extraMessage);
        }
    }

    /// <summary>
    /// Validates OTP pin code by sending it to the controller. If OTP is valid user claim token will be stored.
    /// </summary>
    /// <param name="info">OTP request information<see cref="OtpRequestInformation"/></param>
    /// <exception cref="ErrorMessageException">If OTP request has been rejected for any reason.</exception>
    public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info,
        Func<bool> isCanceled)
    {
        // The method is not async, so its exceptions are thrown directly to the caller instead of
        // through the returned Task.
        Log.Info($"Sending OTP pin to controller. {info}");
        if (!_coreApi.IsInitialized)
        {
            throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
        }

        // This mutates the passed info: the credential password is used as OTP, or the literal
        // "push" when the provider has no credentials.
        if (info.SendPassword)
        {
            if (identityProvider is CredentialProvider provider)
            {
                info.Otp = provider.Credentials.Password;
            }
            else
            {
                info.Otp = "push";
            }
        }
            
        try
        {
            var token = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
            // Cancellation is checked before the null check, so a canceled request returns without
            // storing anything, whatever came back.
            if (isCanceled.Invoke())
            {
                Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + " but the OTP was canceled by user, so discarding it.");
                return Task.CompletedTask;
            }
            if (token != null)
            {
                Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");
                _tokenProvider.ClaimsToken = token;
                return Task.CompletedTask;
            }

            // A null token without an exception is treated as an internal error.
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            string extraMessage = null;
            if (e.StatusCode == ResponseCode.HTTP_UNAUTHORIZED)
            {
                // Here the 401 body is read as a generic REST error, unlike the authentication
                // error contract used during on-boarding.
                var errorContract = e.Body.ToObject<RestErrorContract>();
                extraMessage = errorContract.Message;
            }

            // Only a non-null state is checked here, unlike the empty-string check in
            // ValidateOnBoardingOtpAsync.
            if (info.State != null && e.StatusCode is
                    ResponseCode.HTTP_UNAUTHORIZED or
                    ResponseCode.HTTP_INTERNAL_SERVER_ERROR)
            {
                throw new RadiusReinitializeException(e, extraMessage);
            }

            Log.Error(
                $"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            // Unlike on-boarding, every other HTTP failure becomes an ErrorMessageException, with
            // the invalid-input flag choosing the message.
            var isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
            var message = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput);
            throw new ErrorMessageException(message, extraMessage);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// These failure kinds are not thrown; they come back as false with errorMessage set, and true
    /// is returned only when a non-null claims token was stored.
    /// </summary>
    public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
    {
        Log.Info($"Sending Password to controller. {info}]");
        errorMessage = null;
        if (!_coreApi.IsInitialized)
        {
            errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
            return false;
        }

        try
        {
            var token = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
            if (token != null)
            {
                Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties.ClaimSuffix + ".");
                _tokenProvider.ClaimsToken = token;
                return true;
            }
            else
            {
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during Password authentication has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            var message = DisplayMessages.InternalError;
            // For invalid input the message follows the request kind: a non-empty SAML token gives
            // SamlFailed, otherwise signed data gives CertificateFailed, otherwise
            // InvalidPassword; other statuses give InternalError.
            if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
            {
                if (!string.IsNullOrEmpty(info.SamlToken))
                {
                    message = DisplayMessages.SamlFailed;
                }
                else if (info.SignedData != null)
                {
                    message = DisplayMessages.CertificateFailed;
                }
                else
                {
                    message = DisplayMessages.InvalidPassword;
                }
            }

            errorMessage =new ErrorMessage(message);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
            errorMessage = new ErrorMessage(e.Message);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
        }

        return false;
    }

    /// <summary>
    /// Uploads the zipped logs via the core API and deletes the zip file afterwards.
    /// </summary>
    public async Task UploadLogsAsync(string id, string hostname, string zipPath)
    {
        try
        {
            await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
        }
        finally
        {
            // The zip file is deleted even when the upload fails; an exception from the delete
            // would replace the upload's exception.
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Converts both CA certificates to lowercase SHA-256 thumbprints and migrates profiles;
    /// nothing happens if either certificate is null.
    /// </summary>
    private void MigrateProfilesCaFingerprints(string nextCaCertificate)
    {
        var nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
        // Must run while the provider still holds the old CA, which MigrateNextCaCertificate
        // ensures by calling this first.
        var activeCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
        if (nextCaFingerprint == null || activeCaFingerprint == null)
        {
            return;
        }

        _setup.MigrateProfilesCaFingerprints(activeCaFingerprint, nextCaFingerprint);
    }

    public string SignVpnCertificate(string rsaPublicKey)
    {
        // Each remaining method delegates to the core API, passing the claims token that is
        // current at call time.
        return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
    }

    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // Takes an explicit controller URL and sends no claims token, so it can be used before
        // authentication.
        return _coreApi.GetCaCertificate(controllerUrl);
    }

    public string GetNextCaCertificate()
    {
        return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
    }

    public void Logout()
    {
        _coreApi.Logout(_tokenProvider.ClaimsToken);
    }
}
