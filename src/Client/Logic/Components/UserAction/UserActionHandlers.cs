/*
 * Handlers that turn consumables into user actions and act on the user's answers: notices to
 * acknowledge, claims-token renewal, and the second factor asked during renewal, plus a helper
 * that builds a second-factor answer. Each ConsumeAsync ignores consumables it does not handle and
 * asks for an action through the shared logic. That logic later calls the same handler's
 * ProcessAsync with the answered action. The two renewal handlers keep the latest consumable's
 * callbacks in a field, so their ProcessAsync does nothing until a matching consumable has been
 * consumed.
 */
using System.Security.Cryptography;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Notices the user acknowledges: the message of the day (once per controller and message), the
/// password expiry warning, an unsupported app shortcut, and profile settings to apply.
/// </summary>
public class NoticeHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager) : UserActionLifeCycleHandler(logic)
{
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        // A message of the day already confirmed for this host and text falls through to null and
        // is not shown again.
        IUserAction? userAction = action switch
        {
            MotdConsumable motd when !settingsManager.IsMessageOfTheDayConfirmed(motd.Host, motd.Message) =>
                new MessageOfTheDayAction(motd.Host, motd.Message),
            PasswordWarningConsumable warning => new PasswordExpirationAction(warning.Message, warning.Expires),
            UnsupportedShortcutConsumable shortcut => new UnsupportedShortcutAction(shortcut.Source),
            ProfileConfigurationUpdateConsumable update => new ProfileConfigurationUpdateAction(update.Apply),
            _ => null
        };
        if (userAction != null)
        {
            RequestAction(userAction, props);
        }

        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // Only these two answers need work; answers to the password warning and the unsupported
        // shortcut just close the action.
        switch (action)
        {
            case MessageOfTheDayAction motd:
                Logic.ActionCenter.ConfirmMessageOfTheDay(motd.Collective, motd.Message!);
                break;
            case ProfileConfigurationUpdateAction update:
                // Apply runs before removal, so if it throws the exception leaves the method and
                // the action stays pending.
                await update.Apply().ConfigureAwait(false);
                break;
        }

        await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
    }
}

/// <summary>
/// Asks the user to renew the claims token: a password, a certificate PIN or a sign-in at the
/// external provider. The renewal completes when the controller logic has the answer to send.
/// </summary>
public class TokenRenewalHandler(UserActionLifeCycleLogic logic, IdentityProvider provider, IControllerApi controllerApi,
    AppSettings appSettings) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// Completion callback of the latest renewal consumable; while it is null, ProcessAsync ignores
    /// answers.
    /// </summary>
    private Action? _onRenewalCompleted;

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not TokenRenewalConsumable renewal)
        {
            return Task.CompletedTask;
        }

        _onRenewalCompleted = renewal.OnRenewalCompleted;
        var type = provider switch
        {
            CredentialProvider => "renewCredentials",
            CertificateProvider => "renewCertificate",
            _ => "renewExternal"
        };
        // Reuses a pending renewal prompt if one is shown, so a retry updates it with the new
        // error instead of adding a second prompt.
        var renewalAction = Logic.ActionCenter.GetPendingConsumerActions().OfType<TokenRenewalAction>().FirstOrDefault()
                            ?? new TokenRenewalAction(type, (provider as CredentialProvider)?.Credentials?.Username);
        renewalAction.ErrorMessage = renewal.Error;
        RequestAction(renewalAction, props);
        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not TokenRenewalAction renewal || _onRenewalCompleted == null)
        {
            return;
        }

        switch (provider)
        {
            case CredentialProvider credentials:
                // The typed username wins, then the stored one, then an empty string; the password
                // goes into SecureBytes as UTF-8.
                credentials.Credentials = new Credentials(renewal.Username ?? credentials.Credentials?.Username ?? "",
                    new SecureBytes(System.Text.Encoding.UTF8.GetBytes(renewal.Password ?? "")));
                // The typed password is cleared from the action once it has been copied into the
                // credentials.
                renewal.Password = null;
                _onRenewalCompleted();
                break;
            case CertificateProvider certificate:
                try
                {
                    certificate.SignChallenge(controllerApi.FetchIdentityProviderByName(certificate.Name), renewal.Pin,
                        appSettings.PinCaching);
                    _onRenewalCompleted();
                }
                catch (ErrorMessageException e)
                {
                    // The same action is shown again with the error; RequestNewInput adds no new
                    // owner entry.
                    renewal.ErrorMessage = e.ErrorMessage;
                    Logic.RequestNewInput(renewal);
                }

                // The PIN is cleared after success and failure alike.
                renewal.Pin = null;
                break;
            default:
                var handler = Logic.CreateProviderHandler(provider, true);
                // Copied to a local so the callback passed to the handler keeps the completion
                // captured now, even if a later consumable replaces the field.
                var completed = _onRenewalCompleted;
                // The completion is called from the callback the handler may invoke, and here when
                // RenewTokenAsync returns true.
                if (await handler.RenewTokenAsync(() =>
                    {
                        completed();
                        return Task.CompletedTask;
                    }, null, false, false).ConfigureAwait(false))
                {
                    completed();
                }

                break;
        }
    }
}

/// <summary>
/// The second factor the controller asks for while it renews the claims token.
/// </summary>
public class RenewalMfaHandler(UserActionLifeCycleLogic logic, IControllerApi controllerApi, IdentityProvider provider,
    IFido2Authenticator? fido2Authenticator) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// The latest renewal consumable, whose callbacks report the outcome of the second factor.
    /// </summary>
    private RenewalMfaConsumable? _renewal;

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not RenewalMfaConsumable renewal)
        {
            return Task.CompletedTask;
        }

        _renewal = renewal;
        // A fresh id each time, so each renewal adds a new prompt rather than replacing a pending
        // one.
        var mfaAction = new MfaAction(Guid.NewGuid().ToString(), renewal.OtpMessage, null);
        try
        {
            mfaAction.SetSeed(controllerApi.InitializeOnBoardingOtpSeed(provider));
        }
        catch (ErrorMessageException e)
        {
            // The action is still shown, with the error and no seed; ProcessAsync then ignores its
            // answers because Seed is null.
            mfaAction.ErrorMessage = e.ErrorMessage;
        }

        // False when the seed is not FIDO2 or when no authenticator is present.
        mfaAction.FIDO2PinRequired = mfaAction.FIDO2 && fido2Authenticator?.PinRequired == true;
        RequestAction(mfaAction, props);
        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not MfaAction mfa || _renewal == null || mfa.Seed == null)
        {
            return;
        }

        try
        {
            var response = await controllerApi.ValidateOnBoardingOtpAsync(provider, mfa.Seed,
                Mfa.Answer(mfa.Seed, mfa.Otp, mfa.Fido2Pin, fido2Authenticator), () => false).ConfigureAwait(false);
            // The prompt is closed before the new claims token is handed on.
            await Logic.RemoveRequestAsync(mfa).ConfigureAwait(false);
            await _renewal.OnNewClaimsToken(response).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            await Logic.RemoveRequestAsync(mfa).ConfigureAwait(false);
            _renewal.OnAuthenticationExpired();
        }
        catch (RadiusReinitializeException e)
        {
            // A RADIUS restart fetches a new seed and asks again with the server's message; if
            // that fetch throws, the exception leaves this method.
            mfa.SetSeed(controllerApi.InitializeOnBoardingOtpSeed(provider));
            mfa.ErrorMessage = new ErrorMessage(e.Message);
            Logic.RequestNewInput(mfa);
        }
        catch (ErrorMessageException e)
        {
            // Other refusals keep the current seed and ask again with the error.
            mfa.ErrorMessage = e.ErrorMessage;
            Logic.RequestNewInput(mfa);
        }
        catch (IOException e)
        {
            Log.Warn($"Second factor for the claims token renewal failed: {e.Message}");
            // The prompt is left pending here while the collective fails over.
            await _renewal.OnCollectiveFailover().ConfigureAwait(false);
        }
        catch (Http.Exceptions.HttpException e)
        {
            Log.Warn($"Second factor for the claims token renewal was rejected: {e.Message}");
            // A rejected second factor closes the prompt and ends the session.
            await Logic.RemoveRequestAsync(mfa).ConfigureAwait(false);
            _renewal.OnLogout();
        }
    }
}

/// <summary>
/// The answer a second-factor action sends: the code typed, "push" for a push, or the FIDO2 key's
/// signature of the challenge.
/// </summary>
public static class Mfa
{
    /// <exception cref="ErrorMessageException">The security key refused, e.g. a wrong PIN.</exception>
    public static string Answer(IOtpSeed? seed, string? otp, string? fido2Pin, IFido2Authenticator? fido2Authenticator)
    {
        if (seed is not FIDO2Otp fido2)
        {
            // Without a FIDO2 seed the answer is "push" for a push seed, or else the typed code,
            // or an empty string when none was typed; a null seed takes the same path.
            return seed is PushOtp ? "push" : otp ?? "";
        }

        try
        {
            // A missing authenticator is thrown as a CryptographicException so it reaches the same
            // catch as a refused signature.
            return (fido2Authenticator ?? throw new CryptographicException("No security key."))
                .Sign(fido2.Challenge, fido2Pin);
        }
        catch (CryptographicException e)
        {
            // Both cases become a localized ErrorMessageException, with the original message
            // passed as the second argument.
            throw new ErrorMessageException(Resources.I18NHelper.Localize("Otp.Fido2Failed"), e.Message);
        }
    }
}
