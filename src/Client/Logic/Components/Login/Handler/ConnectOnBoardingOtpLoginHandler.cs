/*
 * Shows the on-boarding second-factor prompt built from the seed in LoginData and sends the user's
 * answer to the controller. DefaultActionDataAsync fills the prompt according to the seed's type.
 * HandleInputAsync builds the answer with Mfa.Answer and ends the handler on success, cancel, an
 * expired first step or a failover. A RADIUS reinitialisation fetches a fresh seed and rebuilds
 * the prompt. Other errors show a message and ask again, with the one-time inputs cleared.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The second factor that on-boards the user after the controller accepted the first: a code for
/// a secret to register or a RADIUS challenge, a push, or a FIDO2 key.
/// </summary>
public class ConnectOnBoardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
    IControllerLoginApi controllerLoginApi, LoginData loginData, IFido2Authenticator? fido2Authenticator)
    : ConnectLoginHandler<OnBoardingOtpAction>(actionCenter, appSettings, controllerLoginApi, loginData)
{
    protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        // Cancelling ends the whole sign-in as Aborted rather than reopening this prompt, so the
        // user starts again from the first factor.
        await FinishAsync(LoginState.Aborted).ConfigureAwait(false);
    }

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        action.Message = LoginData.OnBoardingOtpMessage;
        action.Username = LoginData.OnBoardingUsername;
        var seed = LoginData.OnBoardingOtpSeed;
        (action.Secret, action.Barcode, action.OtpAuthUrl) = seed is SecretOtp secret
            ? (secret.Secret, secret.Barcode, secret.OtpAuthUrl)
            : (null, null, null);
        // Push, FIDO2 and any other seed leave the input type null.
        action.InputType = seed switch
        {
            SecretOtp registration => registration.InputType,
            RadiusChallenge radius => radius.InputType,
            NoSeed none => none.InputType,
            _ => null
        };
        // A RADIUS challenge's own response message replaces the on-boarding message.
        if (seed is RadiusChallenge challenge)
        {
            action.Message = challenge.ResponseMessage;
        }

        action.Push = seed is PushOtp;
        action.FIDO2 = seed is FIDO2Otp;
        action.FIDO2PinRequired = action.FIDO2 && fido2Authenticator?.PinRequired == true;
        // A FIDO2 seed with no authenticator cannot be answered, so the error is shown before any
        // input.
        action.NotSupported = action.FIDO2 && fido2Authenticator == null;
        if (action.NotSupported)
        {
            action.ErrorMessage = new ErrorMessage(Resources.I18NHelper.Localize("Otp.Fido2Failed"));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This step always needs the user's input, so it never runs automatically.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // For a push, the prompt shows that it is waiting while the call blocks.
        action.WaitingPush = action.Push;
        try
        {
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData,
                Mfa.Answer(LoginData.OnBoardingOtpSeed, action.Otp, action.Fido2Pin, fido2Authenticator), () => CancelRequested).ConfigureAwait(false);
            // A cancel that arrives while the call is waiting still ends the sign-in as Aborted,
            // even if the call returned normally.
            await FinishAsync(CancelRequested ? LoginState.Aborted : LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("On-boarding aborted due to collective failover.");
            return;
        }
        catch (OnBoardingLoginException)
        {
            Log.Info("The first step of the on-boarding expired; signing in again.");
            await FinishAsync(LoginState.Aborted).ConfigureAwait(false);
            return;
        }
        catch (RadiusReinitializeException e)
        {
            // The controller asks for a new challenge: the seed is replaced first, and then the
            // prompt is rebuilt from it.
            LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            await DefaultActionDataAsync(action).ConfigureAwait(false);
            action.ErrorMessage = new ErrorMessage(e.Message);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        // The one-time inputs are cleared so a failed code or PIN is not sent again.
        action.WaitingPush = false;
        action.Otp = null;
        action.Fido2Pin = null;
        await RequestNewInputAsync(action).ConfigureAwait(false);
    }
}
