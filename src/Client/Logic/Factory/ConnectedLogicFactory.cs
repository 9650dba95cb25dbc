/*
 * Builds one signed-in session's logics from the app-wide pieces given to the constructor. The
 * caller passes the SiteStatusProvider from CreateSiteStatusProvider into the device-network, VPN
 * driver, sites and controller logics. It passes the UserActionLifeCycleLogic into the sites and
 * controller logics. Two fields carry state from earlier calls to CreateSitesLogic, which fixes
 * the order in which a session's logics must be built.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Vpn;
using Shared.Service;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the logics of a signed-in session, joined to the session's pieces and the app's. The
/// VPN driver link and the identity provider of the last created logics serve the sites logic.
/// </summary>
/// <param name="deviceClaimsFrequencySeconds">How often the controller logic sends the device claims again.</param>
public partial class ConnectedLogicFactory(
    ActionCenter actionCenter,
    ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider,
    IDeviceClaimsHandler deviceClaimsHandler,
    ControllerApi controllerApi,
    ProviderHandlerFactory providerHandlerFactory,
    AppSettings appSettings,
    ISettingsManager settingsManager,
    ISystemInformationProvider systemInformationProvider,
    IVersionUpdateLogic versionUpdateLogic,
    LogPackageHandler logPackageHandler,
    IFido2Authenticator? fido2Authenticator,
    ICertificateStore? certificateStore,
    VpnDriverAddress driverAddress,
    int deviceClaimsFrequencySeconds)
{
    /// <summary>
    /// Null until CreateVpnDriverLogic runs. Each call replaces it with a new link, and
    /// CreateSitesLogic passes on whichever link is current.
    /// </summary>
    private VpnDriverCommunication? _vpnDriver;
    /// <summary>
    /// Null until CreateUserActionLifeCycleLogic runs, and then taken from that call's login data.
    /// </summary>
    private IdentityProvider? _identityProvider;

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new(tokenProvider, certificateProvider);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        => new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        // Each call opens a new TCP text link to the driver's configured host and port.
        _vpnDriver = new VpnDriverCommunication(new TcpTextCommunicationFactory(driverAddress.Host, driverAddress.Port));
        // The driver logic gets the same link object kept in _vpnDriver, so it and the sites logic
        // work over one connection.
        return new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 10, RetryTimer.Behavior.Inactive),
            siteStatusProvider, certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        // Kept so the remedy handler in CreateSitesLogic works with the same identity provider as
        // the token-renewal and MFA handlers below.
        _identityProvider = loginData.IdentityProvider;
        var logic = new UserActionLifeCycleLogic(actionCenter, providerHandlerFactory, versionUpdateLogic);
        // Each handler receives the logic it is added to, so it can act back on that logic.
        logic.AddHandler(new UpdateClientHandler(logic));
        logic.AddHandler(new NoticeHandler(logic, settingsManager));
        logic.AddHandler(new TokenRenewalHandler(logic, loginData.IdentityProvider, controllerApi, appSettings));
        logic.AddHandler(new RenewalMfaHandler(logic, controllerApi, loginData.IdentityProvider, fido2Authenticator));
        return logic;
    }

    /// <summary>
    /// Needs the VPN driver logic and the user-action life cycle created first: their driver link
    /// carries the control channels, their identity provider answers the remedies.
    /// </summary>
    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // One remedy handler instance is both registered with the life-cycle logic and handed to
        // the sites logic.
        var remedyHandler = new RemedyHandler(userActionLifeCycleLogic, controllerApi, sessionTokenProvider, _identityProvider!,
            appSettings, logPackageHandler, fido2Authenticator, certificateStore);
        userActionLifeCycleLogic.AddHandler(remedyHandler);
        return new SitesLogic(_vpnDriver!, remedyHandler, sessionTokenProvider, deviceClaimsHandler, siteStatusProvider);
    }

    /// <summary>
    /// Builds the client-app logic on the session's own token provider and the sites logic.
    /// </summary>
    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) => new(actionCenter, sessionTokenProvider, sitesLogic);
}
