using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

#pragma warning disable CA1031 // Do not catch general exception types

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi(IControllerApi controllerApi,
        ICertificateProvider certificateProvider, App.Interfaces.ISecureStorage secureStorage,
        ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        : IControllerLoginApi, IDisposable
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IControllerApi _controllerApi = controllerApi;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ICertificateProvider _certificateProvider = certificateProvider;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private App.Interfaces.ISecureStorage _secureStorage = secureStorage;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ITokenProvider _tokenProvider = tokenProvider;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        private ControllerUrl _controllerUrl;
        private IdentityProvider _identityProvider;
        private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Triggered when a collective failover should be initiated, typically after
        /// a controller communication error or incompatibility.
        /// </summary>
        /// <remarks>
        /// The callback returns <c>true</c> if failover handling is pending (i.e. the
        /// caller should abort its current operation via
        /// <see cref="CollectiveFailoverPendingException"/>), or <c>false</c> if failover
        /// is not possible and normal error handling should proceed.
        /// </remarks>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

        /// <summary>
        /// Invokes <see cref="OnCollectiveFailoverTriggeredAsync"/> and throws
        /// <see cref="CollectiveFailoverPendingException"/> if failover handling is pending.
        /// </summary>
        private async Task TriggerFailoverAsync()
        {
            // The handler's answer decides the outcome: true aborts the caller with
            // CollectiveFailoverPendingException, false lets the caller throw its own error
            // message.
            if (await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync)
                    .ConfigureAwait(false))
            {
                throw new CollectiveFailoverPendingException();
            }
        }

        /// <summary>
        /// Clean login tokens in case of any login failure.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Checks if the controller has been initialized.
        /// </summary>
        /// <param name="checkAll">
        /// If <see langword="false"/>, checks only if the controller URL has been set.
        /// Otherwise, checks if the URL and identity provider have been initialized.
        /// Default value is <see langword="false"/>.
        /// </param>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Check if the controller is connected with the Health Checker and Public API.
        /// </summary>
        /// <returns>True, if the controller is initialized.</returns>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// Initializes the controller and fetches the Identity Provider by provided name.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl,
            string caFingerprint, string identityProviderName, string nextCaFingerprint,
            out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
        {
            newCertificateFingerprint = null;

            // SetNewController also try fetching the current CA certificate for the provided
            // controller URL.
            // If nothing is returned, meaning new certificate is not required,
            // the CA certificate will be used from the provider (system storage) and checked
            // with the provided URL fingerprint.
            SetNewController(controllerUrl, out newCertificate);

            // Only a certificate returned by the controller is checked against the fingerprints; a
            // null result means the stored or migrated CA is used without comparison here.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // CA certificate (new certificate or the certificate in the URL)
                // is found. Now check if the certificate is legit by comparing
                // the certificate hash in the URL fragment with the controller's certificate
                // hash.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                string caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();
                bool fingerprintMatch = CheckFingerprints(caFingerprintOnController, caFingerprint,
                                                         nextCaFingerprint, out newCertificateFingerprint);

                if (!fingerprintMatch)
                {
                    // Cleared so a caller never receives a fingerprint from a failed comparison.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                             $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Matches the controller's SHA-256 thumbprint against the current fingerprint first, then
        /// the next one, ignoring case. The out value is set to the next fingerprint even when it
        /// does not match, so callers must test the return value.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
                                              string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;
            // An empty next fingerprint never matches, which keeps an empty thumbprint from
            // passing by comparison with an unset value.
            return !string.IsNullOrEmpty(nextCaFingerprint)
                   && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Sets a new controller for login and fetches the current CA certificate.
        /// Throws error if the certificate is not legit, otherwise updates the controller URL
        /// and CA certificate in the storage.
        ///
        /// If the retrieved certificate is same as the existing one, no changes occur.
        /// </summary>
        /// <param name="controllerUrl">The controller URL.</param>
        /// <param name="newCertificate">
        /// The retrieved certificate from the controller. Can be <see langword="null"/> if:
        /// 1. Certificate is not changed, meaning the same CA certificate is used. Controller URL
        /// is just updated.
        /// 2. The controller doesn't trust a certificate we rolled out earlier. Then, no CA
        /// will be returned. Login API will use the next CA certificate to continue normally.
        /// </param>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");
            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage);
                try
                {
                    // Is new certificate found? Use the new one, otherwise current certificate URL or system certificate is used.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException ex)
                {
                    newCertificate = null;
                    // The first CA was rejected; the next CA is accepted only when the failure was
                    // about the CA itself and migration succeeds. In that case newCertificate
                    // stays null, so InitializeController skips the fingerprint check.
                    if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException ex)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException ex)
            {
                // Status codes below 500 mean the host answered but refused the request, which is
                // reported as "not a controller"; 5xx is reported as an internal error.
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Fetch the identity provider by name (display name).
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                ProviderNameObject identityProvider = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (identityProvider == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(identityProvider);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Login to the controller using the native login provider with the given login data.
        /// Requires the controller URL to be set before login.
        /// </summary>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            IsOperationValid();

            // The identity provider from the login data replaces any one stored by
            // InitializeController, so later token calls use this provider.
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            // Order matters: entitlements need the claims token from login, and the VPN
            // certificate follows entitlements. Any failure clears all tokens before rethrowing.
            try
            {
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Login to the controller using the OTP provided for the on-boarding flow.
        /// </summary>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            IsOperationValid(true);
            try
            {
                PostAuthenticationResponse response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                        loginData.OnBoardingOtpSeed, otp, isCanceled)
                    .ConfigureAwait(false);

                // A null response is tolerated here, unlike in LoginControllerAsync, and simply
                // adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // SAML logins let NoEntitlementException escape unchanged; other providers get it
                // converted into a display message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }

                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(ex.Message);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException ex)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator +
                                                " (" + ex.Message + ")");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Verifies the name if it exists and exactly one provider with that name exists on the controller.
        /// Returns the name of the provider including schema version, if applicable,
        /// needed for the call to /login.
        /// </summary>
        /// <param name="providerName"> The name of the provider to look up. </param>
        /// <returns> Name of provider, including schema version, needed for login. </returns>
        public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            try
            {
                Log.Info($"Fetching provider details for '{providerName}'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException ex)
            {
                // Same next-CA retry as during login; a second failure of the retried fetch is not
                // caught here.
                if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(ex.Message);
                }

                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Logs in to the controller and gets valid access tokens.
        /// </summary>
        /// <exception cref="ErrorMessageException">API not supported, invalid certificate, bad request or login failure.</exception>
        /// <exception cref="OnBoardingOtpException">The controller is waiting for an on-boarding OTP.</exception>
        /// <exception cref="IOException">Network error.</exception>
        private async Task LoginControllerAsync(LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");

            // Certificate tokens are dropped before authenticating so a stale certificate is never
            // paired with a new claims token.
            _certificateProvider.CleanLoginTokens();

            try
            {
                PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(false);
                // Turned into ArgumentNullException so the ArgumentException handler below reports
                // it and triggers failover.
                if (response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException ex)
            {
                // Only an invalid-CA error is retried, and only once: if the next CA can be
                // migrated the claims request is repeated, and any exception from that retry
                // propagates out of this method uncaught by the sibling handlers.
                if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                throw;
            }
            catch (HttpNotAcceptableException ex)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // The provider's cached token is discarded so the next attempt re-authenticates
                // instead of resending rejected credentials.
                _identityProvider.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // A 412 from login carries an on-boarding error body; when it asks for an OTP the
                // caller must switch to the enrolment flow via LoginWithOnBoardingOtpAsync instead
                // of treating it as a failure.
                var onBoardingError = ex.Body.ToObject<OnBoardingRestErrorContract>();
                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = onBoardingError.OtpMessage,
                        Username = onBoardingError.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + onBoardingError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new ErrorMessageException(ex.Message);
            }
            catch (ArgumentException ex)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator +
                                                " (" + ex.Message + ")");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Add expiry warning as a consumable to the user data to be consumed by the UI, if needed.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Retrieves the entitlement tokens for all the available entitlements.
        /// </summary>
        /// <param name="loginData">The object to store messages that need to be displayed to the user.
        /// This will be consumed by UI.</param>
        /// <exception cref="ErrorMessageException">API not supported, invalid certificate or bad request.</exception>
        /// <exception cref="IOException">Network error.</exception>
        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                // Success requires at least one token; an empty list throws
                // NoEntitlementException, which the IOException and HttpException handlers do not
                // catch.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
            catch (IOException ex)
            {
                Log.Error("Retrieving new entitlement token from '" + _controllerUrl +
                          "' during login has failed." + " Reason: " + ex.Message);
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpLicenseException ex)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.LicenseError, ex.StatusCode);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(ex.Message);
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn("Claims token update failed: " + ex.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Updates the login data based on the authorization data fetched from the controller.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }

            // Null when the controller sends no client settings, leaving the keep-signed-in choice
            // unforced.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Updates the vpn certificate token if the token is expired or cannot be found.
        /// </summary>
        /// <exception cref="ErrorMessageException">API not supported, invalid certificate, bad request or login failure.</exception>
        /// <exception cref="IOException">Network error.</exception>
        private async Task UpdateVpnTokenAsync()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result means the certificate could not be obtained and the whole login
                // fails.
                if (_controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (IOException ex)
            {
                Log.Error("Retrieving vpn certificate from controller '" + _controllerUrl +
                          "' during login has failed." + " Reason: " + ex.Message);
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Initializes a new OTP Object used in the on-boarding flow.
        /// </summary>
        /// <returns>An initialized object that can calculate OTPs.</returns>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Mobile platforms use the system resolver instead of DnsClient's direct queries.
        /// </summary>
        private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        /// <summary>
        /// Reports only whether an A query for the controller host got an answer within two
        /// seconds; any exception, including a timeout, yields false. Requires the controller URL
        /// to be set.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }

            try
            {
                // Cache is disabled so the probe measures the live resolver rather than an earlier
                // answer.
                var lookup = new LookupClient();
                await lookup.QueryAsync(new DnsQuestion(_controllerUrl.Url.Host, QueryType.A),
                    new DnsQueryAndServerOptions { UseCache = false, Timeout = _dnsResponseTimeout });
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("DNS lookup failed: " + ex.Message);
                return false;
            }
        }

        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            // Null-safe here, unlike the desktop path, so a missing URL returns false instead of
            // throwing inside the try.
            string host = _controllerUrl?.Url?.Host;

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                using CancellationTokenSource cts = new CancellationTokenSource(_dnsResponseTimeout);

                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);

                // A resolve that succeeds with no addresses still counts as unresponsive.
                return addresses is { Length: > 0 };
            }
            catch (Exception ex)
            {
                Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears tokens before dropping the URL and provider, leaving the object ready for
        /// InitializeController again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose()
        {
            CleanUp();
        }
    }
}
#pragma warning restore CA1031 // Do not catch general exception types
