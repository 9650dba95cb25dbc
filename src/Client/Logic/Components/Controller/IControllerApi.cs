/*
 * Contract for the controller calls of a running session, on top of the CA fetching it inherits.
 * Initialize binds it to a controller URL and a CA certificate, IsInitialized reports whether that
 * has happened, and CleanUp undoes it.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller calls a sign-in makes.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    void CleanUp();

    ProviderNameObject FetchIdentityProviderByName(string name);

    bool MigrateNextCaCertificate();

    /// <summary>
    /// The session logic catches the precondition-failed (second factor) and unauthorized errors
    /// this throws.
    /// </summary>
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    bool UpdateVpnCertificate();
}

/// <summary>
/// Marks the REST client of one controller.
/// </summary>
public interface IControllerFetcher : IDisposable;
