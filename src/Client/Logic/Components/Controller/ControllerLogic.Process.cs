/*
 * One round of the signed-in session with the controller. A pending sign-out ends the round at
 * once; otherwise the API is set up if needed, and the token work runs in a fixed order: renewal,
 * then claims refresh or update, then entitlement tokens. The VPN certificate, the next CA
 * certificate and the device claims follow. _tokenUpdateStatus carries token work from round to
 * round: ScheduleTokenUpdates picks new work only while it is NoUpdate, and each step moves it on,
 * so a refreshed claims token leads to an entitlement update.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Dto;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// One controller round: the tokens of the signed-in session are kept fresh.
/// </summary>
public partial class ControllerLogic
{
    /// <summary>
    /// The current claims token and when this session first saw it. It is replaced whenever the
    /// token string changes, so the near-expiry check measures from the latest receipt.
    /// </summary>
    private ClaimsTokenLifetime? _claimsTokenLifetime;

    private async Task InternalProcessAsync(Time currentTime)
    {
        if (_userActionLifeCycleLogic.PendingLogout is { } pendingLogout)
        {
            Log.Info($"Signing out: {pendingLogout.Message}");
            // Cleared before the event is raised so the sign-out is handled once; the round does
            // no more work after it.
            _userActionLifeCycleLogic.PendingLogout = null;
            OnLogout?.Invoke(false, pendingLogout);
            return;
        }

        if (ShouldInitialize())
        {
            Log.Info($"Initializing the connection to controller '{_controllerUrl}'.");
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        // Scheduling comes first so that any status it sets is acted on in this same round.
        ScheduleTokenUpdates();
        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        try
        {
            if (ShouldRefreshClaimsToken())
            {
                Log.Info("Refreshing the claims token.");
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                // A refreshed claims token makes the entitlement tokens stale, so entitlement is
                // the next step.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            if (ShouldUpdateClaimsToken() && await UpdateClaimsTokenAsync().ConfigureAwait(false))
            {
                // True means the session moved to another profile, so nothing more runs for the
                // old one this round.
                return;
            }

            if (ShouldUpdateEntitlementToken())
            {
                await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }
        }
        catch (HttpUnauthorizedException e)
        {
            // The controller no longer takes the claims token; the next round gets a new one.
            Log.Warn($"Claims token rejected by controller '{_controllerUrl}': {e.Message}");
            // Expired makes the next ScheduleTokenUpdates renew the token; NoUpdate lets that
            // scheduling happen at all.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            return;
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Error($"Claims token from controller '{_controllerUrl}' cannot be read: {e.Message}");
            // A token that cannot be read cannot be renewed in place, so the session signs out
            // with a message.
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InvalidClaimsToken));
            return;
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            // Cleared only after the retrieval returns; if it throws, the flag stays set and the
            // next round tries again.
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
        }
    }

    /// <summary>
    /// Sets what this round updates when nothing is under way: an expired claims token or one in
    /// the last fifth of its life is renewed, one a gateway announced as expiring is refreshed,
    /// entitlement tokens that are not valid are fetched again.
    /// </summary>
    private void ScheduleTokenUpdates()
    {
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
        {
            return;
        }

        var claimsToken = _tokenProvider.ClaimsToken;
        if (claimsToken != null && _claimsTokenLifetime?.Token != claimsToken.Token)
        {
            // Example: a token received at 10:00 that expires at 11:00 counts as near expiry from
            // 10:48, since 12 minutes is a fifth of its 60.
            _claimsTokenLifetime = new ClaimsTokenLifetime(claimsToken.Token, DateTime.UtcNow);
        }

        // Expiring is checked first, so a refresh takes precedence over a full renewal.
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expiring)
        {
            _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
        }
        else if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                 claimsToken != null && _claimsTokenLifetime!.IsNearExpiry(claimsToken.Info.Expires, DateTime.UtcNow))
        {
            Log.Info($"Claims token expires at {claimsToken?.Info.Expires:O}; renewing it.");
            UpdateOrRenewClaimsToken();
        }
        else if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// Authenticates again with the identity provider. A second factor or a rejection leads to a
    /// user action; true when the new claims token moved the session to another profile.
    /// </summary>
    private async Task<bool> UpdateClaimsTokenAsync()
    {
        PostAuthenticationResponse response;
        try
        {
            // A precondition failure whose body asks for an OTP goes to the second-factor flow;
            // other precondition failures propagate to the caller.
            response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException e) when (e.Body.ToObject<OnBoardingRestErrorContract>() is { OtpRequired: true } onBoarding)
        {
            await HandleLoginMfaAsync(onBoarding).ConfigureAwait(false);
            return false;
        }
        catch (HttpUnauthorizedException e)
        {
            Log.Warn($"Claims token renewal rejected by controller '{_controllerUrl}': {e.Message}");
            // TokenRenewalOngoing stops ScheduleTokenUpdates from picking new work until the user
            // action's callback sets UpdateClaimsToken, which makes the next round try again.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(
                () => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken,
                new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed))).ConfigureAwait(false);
            return false;
        }

        // The user-action logic gets the result before the new claims token is applied.
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(response).ConfigureAwait(false);
        await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
        // If there is no handler, the result is false.
        return OnRefreshSelectedProfile?.Invoke() == true;
    }
}
