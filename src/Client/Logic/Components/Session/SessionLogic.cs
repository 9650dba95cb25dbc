/*
 * Drives one profile's session as a state machine. `_internalState` starts as `IdleState` and
 * moves to `LoggingInState` on creation. Each `ProcessAsync` tick first applies any transition
 * that `Logout` queued and then runs the current state. `PrepareStateAsync` and
 * `DiscardStateAsync` build and tear down the sub-logic a given state needs: the login logic for
 * logging in, and a connected set (site status provider, device network, VPN driver, user actions,
 * sites, client apps, controller) for being logged in. Events subscribed in the constructor turn
 * token, controller, update and shortcut events into status pushes or consumables. Consumables
 * wait in `_loginData` until the user action lifecycle logic exists.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Utility.Json;
using CertificateProvider = Shared.Client.Logic.IdentityProviders.CertificateProvider;

namespace Shared.Client.Logic.Components.Session;

public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Null until the first entitlement token update copies settings from the token provider;
    /// `ProcessDisconnectingAsync` reads it with a null check.
    /// </summary>
    private ControllerDefinedClientSettings _clientSettings;
    /// <summary>
    /// Read straight from the current state object; `Resume` writes it on the same object.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }
    private string _helpUrl;
    /// <summary>
    /// Guards `_lastNetworkActivity`, which the VPN driver's idle event writes and
    /// `EvaluateIdleTimeoutAsync` reads, possibly from different threads.
    /// </summary>
    private readonly object _networkActivityLock = new();
    /// <summary>
    /// Absolute time of the last network traffic to the collective; reset to now each time
    /// `LoggedInState` is prepared, so the network idle timer counts from connection.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Shared with the login logic and the connected factories, and used as the buffer for
    /// consumables that arrive before the user action lifecycle logic exists.
    /// </summary>
    private readonly LoginData _loginData;
    /// <summary>
    /// Connected sub-logic, created for `LoggedInState` in `PrepareStateAsync` and nulled again in
    /// `DiscardStateAsync`; null while logging in.
    /// </summary>
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;
    /// <summary>
    /// Set by `Logout` and handed to the login logic once in `ProcessLoggingInAsync`, which clears
    /// it after the first call.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// Set by `Logout` and read both by `ProcessDisconnectingAsync` (to clear stored credentials)
    /// and by the login logic on the next login.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set at the start of `DisposeAsync` so a late entitlement update does not start a client
    /// update.
    /// </summary>
    private bool _disposing;
    private SessionLogicState _internalState;
    /// <summary>
    /// Pending transition requested by `Logout`; applied and cleared at the start of the next
    /// `ProcessAsync`.
    /// </summary>
    private SessionLogicState _queuedState;
    /// <summary>
    /// False whenever the site status provider does not exist, so a session that is not connected
    /// never counts as suspended.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended == true;
    public Profile Profile { get; }
    /// <summary>
    /// Stamped when the controller proves unreachable or a collective failover starts.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        // Every new value pushes the current state to the status provider, even when it equals the
        // old one.
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built anew on each read from the CA certificate's SHA-256 thumbprint and the controller
    /// host, so it follows the current certificate.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
        new(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

    /// <summary>
    /// Needs both `_vpnDriverLogic` and `_sitesLogic` to exist. It reports `Working` if the VPN
    /// driver is working; otherwise it reports `None` only when the sites logic is also `None`.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            return _sitesLogic.Status == LogicStatus.None ? LogicStatus.None : LogicStatus.Working;
        }
    }

    /// <summary>
    /// The constructor cannot await, so the first transition to `LoggingInState` happens here. If
    /// the idle state refuses it, the returned instance stays idle.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
        ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider, ClientType clientType,
        ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
    {
        var instance = new SessionLogic(actionCenter, profile,
            tokenProvider, deviceClaimsHandler,
            loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic,
            statusProvider, sessionDetailsHandler, certificateProvider, clientType,
            controllerApi, controllerLoginApi);

        // Goes through `UpdateInternalStateAsync`, so the idle state decides whether this
        // transition happens.
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider, ClientType clientType,
        ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
    {
        ActionCenter = actionCenter;
        _internalState = new IdleState(this);
        Profile = profile;

        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        // Each subscription made here is undone in `DisposeAsync`; a handler added here must also
        // be removed there.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        // Two handlers share this event: the session details handler's entitlement update and this
        // class's `HandleEntitlementTokenUpdatedAsync`.
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        // Set first so an entitlement update raised during teardown skips the auto-update trigger.
        _disposing = true;
        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
        _logoutErrorMessage = null;

        // Async sub-logic is disposed first and sync sub-logic after. References are not nulled,
        // so the instance must not be processed after this.
        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        _clientAppLogic?.Dispose();
        _deviceNetworkLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();
        _controllerLoginApi.Dispose();
        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing when already disconnected. Otherwise it needs the connected sub-logic, because
    /// `_sitesLogic`, `_vpnDriverLogic` and `_clientAppLogic` are used without null checks.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (_internalState.ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        // `byPolicy` is true when the device network logic raised the suspend and false for a
        // direct call with the default.
        SessionDetailsHandler.Suspend(byPolicy);
        // One time value is shared by the site sync and the VPN driver pass, so both see the same
        // instant.
        var currentTime = Time.GetTimeInSecondsSinceStart();
        // Synchronizes against an empty site set with the change flag set, so every current site
        // is treated as removed while suspended.
        await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        ProcessVpnDriver(currentTime);

        await _clientAppLogic.ProcessAsync();
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    public void Resume()
    {
        // Resume always reports Connecting, even before the site status provider exists. The
        // controller logic exists only in LoggedInState.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic?.ResetDeviceClaimUpdateTimer();
        SessionDetailsHandler.Resume();
        if (_siteStatusProvider == null)
        {
            // Network suspension on connecting phase (before have side status provider) we should not do anything
            return;
        }

        // Clearing the flag lets `ProcessSubLogicAsync` run past the device network step again on
        // the next tick.
        _siteStatusProvider.Suspended = false;
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // Profile configuration changes go through the consumable path, so they are buffered if no
        // user action lifecycle logic exists yet.
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    public async Task AbortPendingUserActionsAsync(Type type)
    {
        // Without the lifecycle logic there are no pending requests to remove, so the call is a
        // no-op.
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requires the sites logic; throws a null reference outside the connected states.
    /// </summary>
    public ConnectedSitesStatus GetConnectedSites() => _sitesLogic.GetConnectedSites();

    /// <summary>
    /// Signouts a user when one of two timeouts is exceeded: IdleTimeout or NetworkIdleTimeout
    /// 
    /// Idle timeout is limited to when the user is unreachable by the Client:
    /// disconnected, suspended or in sleep state. Or not using any of the apps accessible to the Client.
    /// 
    /// Network idle timeout is limited to network traffic to the collective.
    /// Network traffic to/from tunneled resources does not reset the timer.
    /// 
    /// The timeout value itself can be overriden in the AuthenticationData.
    /// </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        // A suspended session still counts as reachable, so only a disconnected, non-suspended
        // session skips the check. A null `AuthenticationData` or a null or zero timeout makes the
        // comparison false, which also skips it.
        if (
            _internalState.ConnectionStatus.IsDisconnected() && !IsSuspended ||
            !(_tokenProvider.AuthenticationData?.InactivityTimeoutMinutes > 0)
        )
        {
            return;
        }

        // Minutes to seconds: a timeout of 15 minutes gives 900, so 901 idle seconds signs out and
        // exactly 900 does not.
        var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

        if (userSecondsIdle > inactivityTimeout)
        {
            Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
            return;
        }

        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        // Example: at 10:00:00 the driver reported 120 seconds idle, which stores 09:58:00. A
        // check at 10:15:00 gives 1020 seconds, which exceeds a 900-second timeout.
        double networkSecondsIdle;
        lock (_networkActivityLock)
        {
            networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        if (networkSecondsIdle > inactivityTimeout)
        {
            Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                     $"for {networkSecondsIdle:F0} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
        }
    }

    /// <summary>
    /// Does not transition directly; it queues `DisconnectingState` for the next `ProcessAsync`. A
    /// second call before then overwrites the flag, the message and the queued state.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        // Settings forced by the controller are passed with apply-directly set, unlike the token
        // path, which decides per client type.
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings,
            ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the selected profile only when the session is a fallback and setup logic wants a
    /// reconnect on token renewal. Returns whether it did so.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (!_statusProvider.IsSessionFallback() || !_statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal()) return false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    /// <summary>
    /// Fills each site with the description and entitlement count from the entitlement token of the
    /// same name. A site without a token gets a null description and a count of zero.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic.GetSites();
        sites?.ForEach(site =>
        {
            var token = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = token?.SiteInfo.Description;
            site.EntitlementCount = token?.SiteEntitlements.Entitlements.Count ?? 0;
        });

        // Runs even when `GetSites` returned null, so the session details handler receives null in
        // that case.
        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Three-valued result: true when the controller answered, false when it failed or the token
    /// was cancelled after the work, and null when DNS is also unresponsive, treated as a local
    /// network problem. A cancellation before the work starts throws and takes the failure path.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            // The controller calls block, so they run on the thread pool. An uninitialized
            // controller is initialized as the probe; an initialized one is probed by fetching the
            // identity provider.
            await Task.Run(() =>
            {
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    _controllerLoginApi.InitializeController(_loginData.ControllerUrl,
                        null, _loginData.IdentityProvider.Name, null, out _, out _, out _);
                }
                else
                {
                    _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }
            // Only a failure with working DNS marks this profile unavailable and cleans up the
            // controller API.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clears tokens and unpauses the platform; stored credentials are left alone here and removed
    /// only through `ClearLoginSettings`.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate, saved credentials and OIDC refresh token. Runs only when
    /// logout was asked to remove credentials.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);

        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ResetDeviceClaimUpdateTimer();
        // Marks entitlement tokens `Expired`; an IP address change marks them only `Expiring`.
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        // Suspends coming from the device network are flagged as by policy.
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// An address change restarts the controller retry and device claim timers.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic?.ResetRetryTimer();
        _controllerLogic?.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        // Writes into the shared app settings object, so the update state is visible in the next
        // state push.
        var updateData = _statusProvider.AppSettings.UpdateClientData;

        updateData.UpdateLink = updateResult.UpdateLink;
        updateData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateData.HasError = updateResult.State == UpdateClientState.Error;

        _statusProvider.SendCurrentState();

        // Once it exists, the lifecycle logic takes the result itself; until then it waits with the
        // other early consumables.
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(new UpdateClientConsumable(updateResult));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Before the lifecycle logic exists, consumables collect in `_loginData`. `PrepareStateAsync`
    /// for `LoggedInState` hands them over in order and clears the list.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable consumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(consumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(consumable);
        }
    }

    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        // Only failed launches produce a consumable; successful ones are ignored here.
        if (!succeeded)
        {
            await AddConsumableAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Turns the driver's relative idle seconds into an absolute time: 30 seconds reported at
    /// 12:00:30 stores 12:00:00.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        // Credentials are kept only when the identity provider remembers the user; providers
        // without `IRememberMe` count as not remembering, so their credentials are removed.
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        Logout(!rememberMe, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        // User might be still suspended, Logout is not doing a full disconnect but going to idle state
        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }

    /// <summary>
    /// Web, Connector and SSO clients ignore profile settings. Other clients forward them, applying
    /// directly when forced or when the client is headless. Controller client settings, help URL
    /// and policy toggles are then applied, and finally an auto-update is triggered if a URL is
    /// present and the session is not disposing.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        switch (_clientType)
        {
            case ClientType.Web:
            case ClientType.Connector:
            case ClientType.Sso:
                if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
                {
                    Log.Info("Client type doesn't support profile configuration. Disregarding.");
                }

                break;
            default:
                var applyDirectly = authorizationData.ProfileSettings is { Force: true } ||
                                    _clientType == ClientType.Headless;
                await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                    authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier, applyDirectly);
                break;
        }

        // Reads from the token provider's current authorization data, not from the argument.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
        _settingsManager.UiControllerSettings =
            UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // Policy toggles are skipped when running as a service. `Toggle.None` leaves the local
        // setting unchanged, and only `Enabled` or `Disabled` override it.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info(
                    "Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.None)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.None)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
        // An empty or missing update URL ends here, after the settings above were already applied.
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        var updateTriggered = await _versionUpdateLogic
            .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate)
            .ConfigureAwait(false);
        if (!updateTriggered)
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// Returns true only when failover actually starts. Non-group profiles never fail over, and a
    /// group waits until at least one minute has passed since its first member became unavailable.
    /// </summary>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Log.Info("Collective failover triggered.");

        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
        // Example: first unavailability at 10:00:30 and now 10:01:00 gives 0.5 minutes, below 1,
        // so it waits for a later trigger.
        var minutesSinceAllProfilesFailed = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;
        var retryProfileSwitchDelay = 1; // Minute before we consider falling back to next profile
        if (minutesSinceAllProfilesFailed < retryProfileSwitchDelay)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return false;
        }

        // A dead DNS suggests the local network rather than the collective, so no profile is
        // marked unavailable.
        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        UnavailableAt = DateTimeOffset.UtcNow;
        // Auto-login is enabled so the refreshed profile signs in without user input.
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        return true;
    }

    /// <summary>
    /// A transition queued by `Logout` is applied before the state runs, so the disconnect takes
    /// effect on the same tick.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        await UpdateToQueuedStateAsync();
        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            // The controller and login logic are disposed but the state is kept, so the next tick
            // runs the same state again.
            Log.Warn("InvalidOperationException in Session Process: " + e.Message);
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        var loginAction = _statusProvider
            .GetPendingConsumerActions()
            .FindFirstLoginAction();

        // Looks only at the first pending login action; payment required is the code treated as an
        // expired license.
        return loginAction?.ErrorMessage?.Code == ResponseCode.HTTP_PAYMENT_REQUIRED;
    }

    public void ClearLoginErrorMessage()
    {
        var loginAction = _statusProvider
            .GetPendingConsumerActions()
            .FindFirstLoginAction();

        loginAction?.RemoveErrorMessage();
    }

    /// <summary>
    /// Order matters: the device network runs first and alone while suspended, since its events
    /// drive suspend and resume. After that come user actions, the controller, the VPN driver, site
    /// sync using the provider's change flag, client apps, and finally the site list for session
    /// details. It requires the full connected sub-logic.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        if (IsSuspended)
        {
            return;
        }

        await _userActionLifeCycleLogic.ProcessAsync();
        await _controllerLogic.ProcessAsync(currentTime);
        ProcessVpnDriver(currentTime);
        var hasChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
        await _sitesLogic.SynchronizeSitesAsync(sites, hasChanged, currentTime).ConfigureAwait(false);

        await _clientAppLogic.ProcessAsync();
        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver API is only logged, but a malfunction queues a logout that keeps
    /// credentials and shows the exception message.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            // Bad Client installation, don't disconnect the VPN and let the user to Re-install the Client
            Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(false, new ErrorMessage(e.Message));
        }
    }

    /// <summary>
    /// The queued state is cleared even if the current state refuses it, so a refused request is
    /// dropped, not retried.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        // The current state decides whether it may leave. On refusal nothing changes, including
        // any sub-logic the states manage.
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        // Logged before the assignment, so `prev` shows the state being left.
        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }

    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        // The logout message and credential flag reach the login logic on every call; the message
        // is cleared right after, so it is delivered only once.
        var loginFinished = await _loginLogic
            .ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);

        _logoutErrorMessage = null;
        if (!loginFinished)
        {
            return;
        }

        Log.Debug("Login finished.");

        // On success the session moves to `LoggedInState` with the configured connecting timeout.
        await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
        // The device network and VPN driver are processed here and again inside
        // `ProcessSubLogicAsync`, so a fresh login does a full connected pass on the same tick.
        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        ProcessVpnDriver(currentTime);
        await ProcessSubLogicAsync(currentTime);
    }

    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");
        // Stored login material, cookies, the remembered user and any certificate pin are wiped
        // only when the logout asked for it.
        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }

        Logout();
        // The controller's keep-me-signed-in policy is carried into the next login through the
        // shared login data.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        // Moves back to logging in before resetting auto-login and unavailability, so the
        // refreshed profile is chosen for the new login.
        await UpdateInternalStateAsync(new LoggingInState(this));
        // Auto-login is turned off so the next login waits for the user.
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// For `LoggedInState`, creation order follows the dependencies. The site status provider comes
    /// first, since the device network, VPN driver and controller take it. The lifecycle logic
    /// comes before the sites, client apps and controller, and buffered consumables are drained
    /// right after it exists. Site config is updated last, once every handler is attached.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        switch (internalState)
        {
            case LoggingInState:
                // Auto-login is passed as a delegate, so the login logic reads the current value
                // each time, not the value at creation.
                _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin,
                    _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                // Resets the network activity time so a previous session's idle time does not
                // count against this one.
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic =
                    _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                await _userActionLifeCycleLogic
                    .ConsumeAsync(_loginData.Consumables)
                    .ConfigureAwait(false);
                // Cleared after handing over, so later consumables go straight to the lifecycle
                // logic instead of the list.
                _loginData.Consumables.Clear();
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider,
                    _userActionLifeCycleLogic, _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                    _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);
                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                    _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    /// Leaving `LoggedInState` releases only the controller and lifecycle logic; the device
    /// network, VPN driver, site provider, sites and client apps live on until `DisconnectingState`
    /// is discarded. From then on `AddConsumableAsync` buffers again.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
        switch (internalState)
        {
            case LoggingInState:
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
                _loginLogic = null;
                break;
            case LoggedInState:
                // These unsubscribes dereference `_controllerLogic` before its null check, so they
                // assume the controller exists.
                _controllerLogic.OnLogout -= Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                if (_controllerLogic != null)
                {
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }

                _controllerLogic = null;
                await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                _userActionLifeCycleLogic = null;
                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;
            case DisconnectingState:
                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic.Dispose();
                _deviceNetworkLogic = null;
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                _sitesLogic = null;
                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    /// <summary>
    /// Writes the entitlements as indented JSON to `entitlements.json` in the given directory,
    /// replacing any existing file. Then the VPN driver logs its own details if it exists.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        var entitlements = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlements);
        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// Result of `GetConnectedSites`: whether none, some or all sites are connected.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }
}
