/*
 * Contract for the controller calls of a sign-in: set the controller up, sign in, sign in with the
 * on-boarding second factor, read provider details, and create the on-boarding seed.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The controller calls of a sign-in.
/// </summary>
public interface IControllerLoginApi
{
    bool IsControllerInitialized();

    /// <summary>
    /// Results come back through the out parameters: the identity provider, a new certificate and
    /// its fingerprint.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
        string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate,
        out string newCertificateFingerprint);

    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    /// <summary>
    /// The on-boarding handler passes its CancelRequested as isCanceled, so a waiting call such as
    /// a push can stop when the user cancels.
    /// </summary>
    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    Task<ProviderNameObject> GetProviderDetailsAsync(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();
}
