/*
 * Builds a session's LoginLogic. The logic gets a callback that picks the sign-in handler from the
 * type of the login data's identity provider, and a second callback that builds the on-boarding
 * OTP handler for given data. The action center is handed over as a session only when it
 * implements IActionCenterSession; otherwise the logic receives null.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the sign-in of a session with the handler that fits its identity provider.
/// </summary>
public class LoginLogicFactory(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
    ISecureStorage secureStorage, ISettingsManager settingsManager, ProviderHandlerFactory providerHandlerFactory,
    IFido2Authenticator? fido2Authenticator, ICertificateStore? certificateStore)
{
    /// <param name="isSso">A single sign-on client has no prompt to wait at: it always signs in automatically.</param>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) =>
        new(loginData, isSso ? () => true : shouldAutoLogin, CreateHandler,
            data => new ConnectOnBoardingOtpLoginHandler(actionCenter, appSettings, loginApi, data, fido2Authenticator),
            actionCenter as IActionCenterSession);

    /// <summary>
    /// Matches on the provider's runtime type. Each handler gets only the app pieces its kind of
    /// sign-in uses: only the certificate handler gets the certificate store, and only the OIDC and
    /// SAML handlers get the provider handler factory. Any other provider type throws
    /// ArgumentException.
    /// </summary>
    private ILoginHandler CreateHandler(LoginData loginData) => loginData.IdentityProvider switch
    {
        CredentialProvider provider => new ConnectCredentialsLoginHandler(actionCenter, appSettings, loginApi,
            secureStorage, settingsManager, loginData, provider),
        OidcProvider provider => new ConnectOidcLoginHandler(actionCenter, appSettings, loginApi, secureStorage,
            providerHandlerFactory, loginData, provider),
        SamlProvider provider => new ConnectSamlLoginHandler(actionCenter, appSettings, loginApi, providerHandlerFactory,
            loginData, provider),
        CertificateProvider provider => new ConnectCertificateLoginHandler(actionCenter, appSettings, loginApi,
            certificateStore, loginData, provider),
        _ => throw new ArgumentException($"No sign-in for {loginData.IdentityProvider}.")
    };
}
