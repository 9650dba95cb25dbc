/*
 * Turns the remedies that gateways ask for into user actions and carries the user's answers to the
 * controller. Request records a pending remedy by identifier in a list shared under a lock, builds
 * its action and asks the life-cycle logic to show it. ProcessAsync finds the remedy of an
 * answered action, checks the answer with the controller, and then either completes the remedy
 * with its whole group or shows the action again with the error. Token renewals, revocations and
 * removed sessions only change the token provider's validity flags or set a pending logout for the
 * life-cycle logic to act on.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// What the gateways ask over their control channels. Each remedy becomes a user action whose answer
/// goes to the controller, which adds the remedy's claim to a new claims token; the sites logic
/// sends that token to the gateways. Actions of one group are alternatives: one answered removes all.
/// </summary>
public class RemedyHandler(UserActionLifeCycleLogic logic, ControllerApi controllerApi, ITokenProvider tokenProvider,
    IdentityProvider identityProvider, AppSettings appSettings, LogPackageHandler logPackageHandler,
    IFido2Authenticator? fido2Authenticator, ICertificateStore? certificateStore)
    : UserActionLifeCycleHandler(logic), IControlChannelRemedyEvents
{
    /// <summary>
    /// Remedies asked for and not yet completed. Every read and change takes a lock on this list.
    /// An entry stays here from Request until CompleteAsync, including while its action is shown
    /// again after a refused answer.
    /// </summary>
    private readonly List<Remedy> _remedies = [];

    /// <summary>
    /// A gateway sent the apps it offers.
    /// </summary>
    public event Action<AppsContract>? OnAppUpdate;

    /// <summary>
    /// Remedies come from the gateways, not as consumables.
    /// </summary>
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props) => Task.CompletedTask;

    /// <summary>
    /// Only logs how many gateways the relay names; nothing else is done with it.
    /// </summary>
    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
        => Log.Info($"A gateway relayed the configuration of {gatewayConfigRelay.Gateways.Count} gateways.");

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy)
    {
        // Has no remedy properties, because its answer never goes to the controller; ProcessAsync
        // only marks the entitlement tokens as expiring.
        Request(remedy.ActionIdentifier, remedy.GroupId, null,
            () => new DisplayMessageAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId));
        return Task.CompletedTask;
    }

    public Task HandleOtpAsync(RemedyOtp remedy)
    {
        // The factory runs once, when the Remedy is constructed, so the controller is asked for
        // the OTP seed only when no remedy with this identifier is pending.
        Request(remedy.ActionIdentifier, remedy.GroupId, remedy.RemedyProperties, () =>
        {
            var action = new MfaAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId);
            SetSeed(action, remedy.RemedyProperties);
            return action;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The provider the remedy names (none: the session's) tells how the user proves it: a password,
    /// a certificate or a sign-in at an external provider.
    /// </summary>
    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy)
    {
        var properties = remedy.RemedyProperties;
        // An empty provider id means the session's own provider. Otherwise the provider contract
        // is fetched from the controller, and this happens before Request checks for a pending
        // duplicate.
        var provider = properties.ProviderId == Guid.Empty
            ? identityProvider
            : IdentityProvider.CreateDefaultProviderFromContract(controllerApi.FetchIdentityProviderById(properties.ProviderId));
        // The provider is stored with the remedy so that ValidateEnterPassword can take its SAML
        // or OIDC token and SignInExternallyAsync can build its handler. If
        // CreateCertificateAction finds no certificate, its exception leaves this method and no
        // remedy is recorded.
        Request(remedy.ActionIdentifier, remedy.GroupId, properties, () => provider switch
        {
            CredentialProvider => new EnterPasswordCredentialsAction
                { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = properties },
            CertificateProvider certificate => CreateCertificateAction(remedy, certificate),
            _ => new EnterPasswordExternalAction
                { Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId, RemedyProperties = properties, Name = provider.Name }
        }, provider);
        return Task.CompletedTask;
    }

    public Task HandleReasonAsync(RemedyReason remedy)
    {
        // The reason goes through the same enter-password check, passed as the password (see
        // ProcessAsync).
        Request(remedy.ActionIdentifier, remedy.GroupId, remedy.RemedyProperties,
            () => new ReasonAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The gateway asks for a new claims token when it names the current one, else for new
    /// entitlement tokens; the controller logic gets them.
    /// </summary>
    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"A gateway asks to renew token {tokenRenewal.Id} within {tokenRenewal.TimeLeft} seconds.");
        // With no claims token the left side is null, so any non-null id falls to the entitlement
        // branch. For example, id "abc" marks the claims token only when the current claims
        // token's id is also "abc". TimeLeft is only logged.
        if (tokenRenewal.Id == tokenProvider.ClaimsToken?.Info.TokenId)
        {
            tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
        }
        else
        {
            tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }
    }

    /// <summary>
    /// Sets only a pending logout; the life-cycle logic performs the sign-out.
    /// </summary>
    public void HandleTokenRevocation(TokenRevocation tokenRevocation) => SignOut($"token {tokenRevocation.Id} revoked", tokenRevocation.Reason);

    public void HandleSessionRemoved(SessionRemoved sessionRemoved) => SignOut("session removed", sessionRemoved.Reason);

    public void HandleAppUpdate(AppsContract apps) => OnAppUpdate?.Invoke(apps);

    /// <summary>
    /// Packs the logs and uploads them to the controller under the gateway's id.
    /// </summary>
    public void HandleSendLogs(string id, string hostname)
    {
        // Blocks on both async calls. A missing log folder becomes an IOException instead of an
        // upload.
        var zip = logPackageHandler.SaveLogsAsync().GetAwaiter().GetResult() ?? throw new IOException("There is no log folder.");
        controllerApi.UploadLogsAsync(id, hostname, zip).GetAwaiter().GetResult();
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        Remedy? remedy;
        lock (_remedies)
        {
            // Matched by reference, so only the exact action object built for a remedy is found
            // here.
            remedy = _remedies.FirstOrDefault(remedy => remedy.Action == action);
        }

        if (remedy == null)
        {
            // Actions that belong to no pending remedy are not handled by this class.
            return;
        }

        try
        {
            switch (action)
            {
                case DisplayMessageAction:
                    // The gateway takes the message as read once the tokens are sent again.
                    tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
                    break;
                case MfaAction mfa:
                    await ValidateOtpAsync(mfa, remedy.Properties!).ConfigureAwait(false);
                    break;
                case ReasonAction reason:
                    ValidateEnterPassword(remedy, password: reason.Reason);
                    break;
                case EnterPasswordCredentialsAction credentials:
                    // The password and PIN are cleared from the action before validation, so they
                    // are not left on it even when validation throws.
                    var password = credentials.Password;
                    credentials.Password = null;
                    ValidateEnterPassword(remedy, password: password);
                    break;
                case EnterPasswordCertificateAction certificate:
                    // Signs with the cached PIN; see CreateCertificateAction.
                    ValidateEnterPassword(remedy, signedData: certificate.CreateSignedDataFunction!());
                    break;
                case EnterPasswordCertificatePinAction certificatePin:
                    var pin = certificatePin.Pin;
                    certificatePin.Pin = null;
                    ValidateEnterPassword(remedy, signedData: certificatePin.CreateSignedDataFunction!(pin!));
                    break;
                case EnterPasswordExternalAction:
                    // Returns without CompleteAsync, because completion and any retry run inside
                    // AnsweredAsync in SignInExternallyAsync.
                    await SignInExternallyAsync(remedy).ConfigureAwait(false);
                    return;
            }

            await CompleteAsync(remedy).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            // Fetches a fresh seed, so the action shows the new challenge before it is asked
            // again.
            SetSeed((MfaAction)action, remedy.Properties!);
            await AskAgainAsync(remedy, new ErrorMessage(e.Message)).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            await AskAgainAsync(remedy, e.ErrorMessage).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or HttpException)
        {
            await AskAgainAsync(remedy, new ErrorMessage(e.Message)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks for the remedy's action unless the same remedy is pending already.
    /// </summary>
    private void Request(string identifier, string? groupId, RemedyProperties? properties, Func<IUserAction> create,
        IdentityProvider? provider = null)
    {
        Remedy remedy;
        lock (_remedies)
        {
            // Duplicates are judged by identifier alone; a different identifier in the same group
            // is added as another alternative.
            if (_remedies.Any(pending => pending.Identifier == identifier))
            {
                Log.Debug($"Remedy '{identifier}' is pending already.");
                return;
            }

            // The Remedy constructor calls the factory, so the action is built while the lock is
            // held; RequestAction then runs outside the lock.
            remedy = new Remedy(identifier, groupId, properties, provider, create);
            _remedies.Add(remedy);
        }

        RequestAction(remedy.Action, new ConsumableProperties());
    }

    private void SetSeed(MfaAction action, RemedyProperties properties)
    {
        // On failure the action still gets shown, with an internal error and no seed set.
        if (!controllerApi.InitializeOtpSeed(identityProvider, properties.ProviderId, out var seed))
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            return;
        }

        action.SetSeed(seed);
        // A PIN is required only for a FIDO2 seed and only when an authenticator is present and
        // reports that it needs one.
        action.FIDO2PinRequired = action.FIDO2 && fido2Authenticator?.PinRequired == true;
    }

    /// <summary>
    /// The certificate signs a fresh challenge of the provider: with the cached PIN when PINs are
    /// cached and one is, else with the PIN the user gives.
    /// </summary>
    private IUserAction CreateCertificateAction(RemedyEnterPassword remedy, CertificateProvider provider)
    {
        // Prefers the session's certificate provider's certificate, then the first certificate in
        // the store; when neither exists the user sees the certificate error.
        var certificate = (identityProvider as CertificateProvider)?.SecureCertificate
                          ?? certificateStore?.ListCertificates().Select(found => new SecureCertificate(certificateStore, found)).FirstOrDefault()
                          ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        // The challenge is fetched from the controller each time Sign runs, so every attempt signs
        // a current challenge; an empty string is signed when the provider gives none.
        SignedData Sign(string? pin) =>
            certificate.Sign(controllerApi.FetchIdentityProviderByName(provider.Name).Challenge ?? "", pin, appSettings.PinCaching);
        // The cached-PIN path needs both PIN caching switched on and a PIN actually cached;
        // otherwise the PIN variant asks the user for it.
        return appSettings.PinCaching && certificate.HasCachedPin
            ? new EnterPasswordCertificateAction
            {
                Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId,
                RemedyProperties = remedy.RemedyProperties, CreateSignedDataFunction = () => Sign(null)
            }
            : new EnterPasswordCertificatePinAction
            {
                Id = remedy.ActionIdentifier, Message = remedy.Message, GroupId = remedy.GroupId,
                RemedyProperties = remedy.RemedyProperties, CreateSignedDataFunction = pin => Sign(pin)
            };
    }

    private Task ValidateOtpAsync(MfaAction mfa, RemedyProperties properties)
    {
        var seed = mfa.Seed;
        var info = new OtpRequestInformation
        {
            RemedyProperties = properties,
            Otp = Mfa.Answer(seed, mfa.Otp, mfa.Fido2Pin, fido2Authenticator),
            State = (seed as RadiusChallenge)?.State,
            Push = mfa.Push,
            FIDO2 = mfa.FIDO2,
            SendPassword = (seed as PushOtp)?.SendPassword == true,
            Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0
        };
        // The user's code and PIN are cleared before the controller call, so a retry starts empty.
        mfa.Otp = mfa.Fido2Pin = null;
        // The callback reports whether the action center no longer holds this very action under
        // its id, for example after it was removed or replaced.
        return controllerApi.ValidateOtpAsync(identityProvider, info, () => Logic.ActionCenter.GetUserActionFromId(mfa.Id) != mfa);
    }

    /// <exception cref="ErrorMessageException">The controller refused the answer.</exception>
    private void ValidateEnterPassword(Remedy remedy, string? password = null, SignedData? signedData = null)
    {
        var info = new EnterPasswordInfo
        {
            RemedyProperties = remedy.Properties!,
            Password = password,
            SignedData = signedData,
            SamlToken = (remedy.Provider as SamlProvider)?.SamlResponse,
            IdToken = (remedy.Provider as OidcProvider)?.IdToken
        };
        // The provider's token is discarded once it has been copied into the request, so a later
        // answer does not reuse it.
        remedy.Provider?.DiscardToken();
        if (!controllerApi.ValidateEnterPassword(info, out var error))
        {
            // ProcessAsync and AnsweredAsync turn this into AskAgainAsync, so the action is shown
            // again with the controller's message and code.
            throw new ErrorMessageException(error.Message, error.Code);
        }
    }

    /// <summary>
    /// Sends the provider's sign-in link; the remedy completes when the provider's answer is in.
    /// </summary>
    private async Task SignInExternallyAsync(Remedy remedy)
    {
        // A missing handler is shown as an error on the action through ProcessAsync's catch.
        var handler = Logic.CreateProviderHandler(remedy.Provider!, true)
                      ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);

        async Task AnsweredAsync()
        {
            try
            {
                ValidateEnterPassword(remedy);
                await CompleteAsync(remedy).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                await AskAgainAsync(remedy, e.ErrorMessage).ConfigureAwait(false);
            }
        }

        // AnsweredAsync is also handed to the handler; when the call returns true, it is run
        // directly here.
        if (await handler.RenewTokenAsync(AnsweredAsync, null, false, false).ConfigureAwait(false))
        {
            await AnsweredAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the remedy's action and the other actions of its group.
    /// </summary>
    private async Task CompleteAsync(Remedy remedy)
    {
        List<Remedy> done;
        lock (_remedies)
        {
            // Example: remedies A and B in group "g" and C with no group. Completing A removes A
            // and B, while completing C removes only C, because a null group matches nothing but
            // the remedy itself.
            done = _remedies.Where(other => other == remedy || remedy.GroupId != null && other.GroupId == remedy.GroupId).ToList();
            _remedies.RemoveAll(done.Contains);
        }

        foreach (var other in done)
        {
            // Removing the actions happens outside the lock, because the lock cannot be held
            // across an await.
            await Logic.RemoveRequestAsync(other.Action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shows the action again with the error. A certificate action is made anew: a refused cached
    /// PIN is no longer cached, so the user is asked for it.
    /// </summary>
    private async Task AskAgainAsync(Remedy remedy, ErrorMessage error)
    {
        Log.Info($"Remedy '{remedy.Identifier}' was not accepted: {error.Message}");
        if (remedy.Action is EnterPasswordCertificateAction previous)
        {
            await Logic.RemoveRequestAsync(previous).ConfigureAwait(false);
            // Create runs the factory again, which chooses the PIN variant once the refused PIN is
            // no longer cached.
            remedy.Action = remedy.Create();
            remedy.Action.ErrorMessage = error;
            RequestAction(remedy.Action, new ConsumableProperties());
            return;
        }

        remedy.Action.ErrorMessage = error;
        // Other actions keep the same object and are only shown again with the error.
        Logic.RequestNewInput(remedy.Action);
    }

    private void SignOut(string what, string reason)
    {
        Log.Warn($"A gateway signs the session out, {what}: {reason}");
        Logic.PendingLogout = new ErrorMessage(reason);
    }

    /// <summary>
    /// A remedy a gateway asked for, with its action and what the answer needs.
    /// </summary>
    private sealed class Remedy(string identifier, string? groupId, RemedyProperties? properties, IdentityProvider? provider,
        Func<IUserAction> create)
    {
        public string Identifier { get; } = identifier;

        public string? GroupId { get; } = groupId;

        public RemedyProperties? Properties { get; } = properties;

        public IdentityProvider? Provider { get; } = provider;

        public Func<IUserAction> Create { get; } = create;

        /// <summary>
        /// Built when the remedy is constructed; only AskAgainAsync replaces it, for certificate
        /// actions.
        /// </summary>
        public IUserAction Action { get; set; } = create();
    }
}
