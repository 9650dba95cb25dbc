/*
 * Drives the client's periodic work with a controller. ProcessAsync is called with the current
 * time, does nothing until the controller retry timer has timed out, and then runs
 * InternalProcessAsync. Most failures are logged and left for the next timed attempt; an invalid
 * CA switches the certificate provider between the next and the old CA set, and an HTTP 406 is
 * rethrown as an API incompatibility. The private _tokenUpdateStatus field is shared state: the
 * Should... predicates read it, and the user-action callbacks for token renewal, MFA and a new
 * claims token move it between the claims, entitlement and waiting steps. DisposeAsync logs out
 * with a three-second limit and then cleans up the API.
 */
namespace Shared.Client.Logic.Components.Controller;

using System;
using System.IO;
using System.Threading.Tasks;
using global::Shared.Base;
using global::Shared.Base.Types;
using global::Shared.Client.Logic.Components.Controller.Contracts.Error;
using global::Shared.Client.Logic.Components.Controller.Dto;
using global::Shared.Client.Logic.Components.Controller.Types;
using global::Shared.Client.Logic.Components.Ui.ProviderActions;
using global::Shared.Client.Logic.Components.Ui.Types;
using global::Shared.Client.Logic.Components.UserAction;
using global::Shared.Client.Logic.IdentityProviders;
using global::Shared.Client.Logic.IdentityProviders.Handler;
using global::Shared.Client.Logic.Provider.Interfaces;
using global::Shared.Client.Tokens;
using global::Shared.Http.Exceptions;
using global::Shared.Ssl.Exceptions;
using LogoutDelegate = Ui.LogoutDelegate;
using RefreshSelectedProfileDelegate = Ui.RefreshSelectedProfileDelegate;

public partial class ControllerLogic
{
   private readonly ControllerUrl _controllerUrl;
   private readonly IdentityProvider _identityProvider;
   /// <summary>
   /// Created lazily by InitializeProviderHandler and kept from then on, which is why it is not
   /// readonly.
   /// </summary>
   private ProviderHandler _providerHandler;
   private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;

   private readonly ITokenProvider _tokenProvider;
   private readonly ICertificateProvider _certificateProvider;
   /// <summary>
   /// Gates ProcessAsync: it is restarted before each attempt and reset only after a successful
   /// one.
   /// </summary>
   private readonly RetryTimer _controllerRetryTimer;
   private readonly RetryTimer _updateDeviceClaimsRetryTimer;
   private readonly ControllerApi _controllerApi;
   private readonly ISiteStatusProvider _siteStatusProvider;
   public event LogoutDelegate OnLogout;
   public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
   public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;
   /// <summary>
   /// Current step of the claims and entitlement token flow; it starts with no pending update.
   /// </summary>
   private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
   /// <summary>
   /// Starts true and is set true again by HandleNewClaimsTokenAsync after each new claims token.
   /// </summary>
   private bool _checkNextCaCertificate = true;

   public ControllerLogic(ControllerUrl controllerUrl,
                          IdentityProvider identityProvider,
                          ControllerApi controllerApi,
                          UserActionLifeCycleLogic userActionLifeCycleLogic,
                          ITokenProvider tokenProvider,
                          ICertificateProvider certificateProvider,
                          ISiteStatusProvider siteStatusProvider,
                          int updateDeviceClaimsFrequencySeconds)
   {
      _controllerUrl = controllerUrl;
      _identityProvider = identityProvider;
      _controllerApi = controllerApi;
      _siteStatusProvider = siteStatusProvider;
      _userActionLifeCycleLogic = userActionLifeCycleLogic;
      _tokenProvider = tokenProvider;
      // Both tokens start as Valid, so ShouldUpdateEntitlementToken and ShouldUpdateDeviceClaims
      // are not blocked by validity before any token has been checked.
      _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
      _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
      _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
      // The device-claims timer uses the caller's frequency in seconds;
      // ResetDeviceClaimUpdateTimer resets it.
      _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);
      _certificateProvider = certificateProvider;
   }

   public async Task DisposeAsync()
   {
      try
      {
         Debug.Log.Info("Logging out from controller.");
         // WaitAsync stops waiting after three seconds and throws TimeoutException, but it does
         // not cancel the Logout task, which may keep running in the background.
         await Task.Run(() => _controllerApi.Logout()).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
         Debug.Log.Debug("Logout successful.");
      }
      catch (TimeoutException)
      {
         Debug.Log.Info("Logout timed out after 3 seconds.");
      }
      catch (Exception e)
      {
         Debug.Log.Info($"Logout failed. Reason: {e.Message}");
      }

      Debug.Log.Debug("Cleaning up controller API.");
      // Runs whether logout succeeded, timed out or failed, because every exception is caught
      // above.
      _controllerApi.CleanUp();
   }

   public void ResetRetryTimer()
   {
      Debug.Log.Info("Network should be back up. Let's reset the controller retry timer.");
      _controllerRetryTimer.Reset();
   }

   public async Task ProcessAsync(Time currentTime)
   {
      // Returns early until the timer has timed out, so this can be called on every tick.
      if (!_controllerRetryTimer.HasTimedOut(currentTime))
      {
         return;
      }

      try
      {
         // The timer is restarted before the attempt, so any exception caught below leaves it
         // running and the next attempt waits for it.
         _controllerRetryTimer.RestartTimer(currentTime);
         await InternalProcessAsync(currentTime);
         // Reached only when InternalProcessAsync throws nothing.
         _controllerRetryTimer.Reset();
      }
      catch (CertificateInvalidException e) when (e.InvalidCa)
      {
         // Invalid CA certificate, try with the next set of CA certificates.
         if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
         {
            // For the second round, use the old CA set of certificates.
            Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
            // Each invalid-CA failure toggles the setting: the first switches to NextCaCert, a
            // failure while on NextCaCert switches back to NoUpdate, and so on.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
         }
         else
         {
            // For the first round, use the next CA set of certificates.
            Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
         }
      }
      catch (HttpNotAcceptableException e)
      {
         // Server didn't accept to receive client-version header. This likely means client is too old. Convert to ApiIncompatibility
         // which will cause the client to stop trying to connect to controller.
         throw new Exceptions.ApiVersionIncompatibleException(e.Message, e);
      }
      catch (IOErrorMessageException e)
      {
         // Controller can send IO Error messages when it is not happy but we have been able to communicate with it.
         Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
      }
      catch (HttpInternalServerError e)
      {
         // Internal server error from controller, log message but retry like nothing happened.
         Debug.Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
      }
      catch (HttpException e)
      {
         // We could reach the controller but it was not happy with our request. This can happen when communicating with an old controller
         // as the format of our request is not understood and the request is rejected. We will keep trying until we succeed.
         Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
      }
      catch (IOException e)
      {
         // An exception occurred while communicating with the controller, essentially network error.
         Debug.Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
      }
      catch (FormatException e)
      {
         // This should not occur, if it does we have some protocol problem
         Debug.Log.Error($"JSON parsing error. {e}");
      }
   }

   private void InitializeProviderHandler()
   {
      // ??= creates the handler only on the first call; later calls keep the same instance.
      _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
   }

   private void UpdateOrRenewClaimsToken()
   {
      // A provider that needs UI action goes through token renewal first; otherwise the claims
      // token is updated directly.
      _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
   }

   private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
   {
      Debug.Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
      // While in this state, TokenRenewalOngoingOrWaitingForMfa is true, which keeps
      // ShouldUpdateVpnCertificate false.
      _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
      // A null renewal result is reported before the MFA prompt is queued.
      await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
      // The consumable carries the follow-ups: success goes to HandleNewClaimsTokenAsync, expiry
      // to HandleAuthenticationForMfaExpired, logout raises OnLogout with an internal-error
      // message, and failover awaits OnCollectiveFailoverTriggeredAsync.
      await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
                                                                            HandleNewClaimsTokenAsync,
                                                                            HandleAuthenticationForMfaExpired,
                                                                            () => OnLogout?.Invoke(false, new ErrorMessage(Shared.Client.Resources.DisplayMessages.InternalError)),
                                                                            async () => { await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false); }));
   }

   private void HandleAuthenticationForMfaExpired()
   {
      // Returns the flow to a fresh claims token update after the MFA session expires.
      _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
   }

   private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
   {
      // With no warning, any pending password expiration request is removed; with one, its message
      // and expiry are shown.
      if (authResponse.PasswordWarning == null)
      {
         await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
      }
      else
      {
         await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
      }

      // The claims step is done, so the entitlement update comes next, and the next-CA check is
      // enabled again.
      _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
      _checkNextCaCertificate = true;
   }

   private bool ShouldInitialize()
   {
      // Initialization needs both a controller URL and a CA certificate, and it stops once the API
      // reports it is initialized.
      return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
   }

   private bool ShouldRefreshClaimsToken()
   {
      // Claims work needs an initialized API and an identity provider before the status is
      // considered.
      if (!_controllerApi.IsInitialized || _identityProvider == null)
      {
         return false;
      }

      return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
   }

   private bool ShouldUpdateClaimsToken()
   {
      if (!_controllerApi.IsInitialized || _identityProvider == null)
      {
         return false;
      }

      return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
   }

   private bool ShouldUpdateEntitlementToken()
   {
      // Entitlement tokens are updated only on an initialized API with a valid claims token.
      if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
      {
         return false;
      }

      return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
   }

   private bool TokenRenewalOngoingOrWaitingForMfa()
   {
      return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
   }

   private bool ShouldUpdateVpnCertificate()
   {
      // For example, a missing VPN certificate with a non-expired claims token triggers an update,
      // but not while renewal or MFA is pending; CertificationForceUpdate set to VpnCert forces an
      // update even when a certificate exists.
      return _controllerApi.IsInitialized &&
             (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
             _tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
             !TokenRenewalOngoingOrWaitingForMfa();
   }

   private bool ShouldCheckNextCaCertificate()
   {
      // The next-CA check needs an initialized API and an existing claims token.
      if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
      {
         return false;
      }

      return _checkNextCaCertificate;
   }

   private bool ShouldUpdateDeviceClaims(Time time)
   {
      // Device claims are updated only when the site is not suspended, the claims token is not
      // expired, and the device-claims timer has timed out.
      return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
   }

   public void ResetDeviceClaimUpdateTimer()
   {
      _updateDeviceClaimsRetryTimer.Reset();
   }

   private async Task InitiateTokenRenewalAsync()
   {
      _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
      // The status stays TokenRenewalOngoing until the consumable runs this callback, which moves
      // the flow to UpdateClaimsToken.
      await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
   }

   /// <summary>
   /// Steps of the token flow held in _tokenUpdateStatus; the predicates above each test for one of
   /// them.
   /// </summary>
   private enum TokenUpdateStatus
   {
      NoUpdate = 0,
      UpdateEntitlement = 1,
      UpdateClaimsToken = 2,
      StartTokenRenewal = 3,
      TokenRenewalOngoing = 4,
      RefreshClaimsToken = 5,
      WaitingForMfa = 6,
   }
}
