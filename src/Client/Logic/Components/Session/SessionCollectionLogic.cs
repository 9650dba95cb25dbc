using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Selects, switches, signs out, suspends and resumes the sessions, falls over inside a profile
/// group, and runs the processing loop. A selection inside a group goes on with the first profile,
/// the asked one first, whose controller answers; on a fallback profile the first profile of the
/// group is checked now and then, and the user is offered to go back once it answers.
/// </summary>
public class SessionCollectionLogic
{
    /// <summary>
    /// Seconds between the checks whether the first profile of a group is back.
    /// </summary>
    private const int FallbackCheckSeconds = 60;

    private readonly SessionCollection _sessionCollection;
    private readonly StatusProvider _statusProvider;
    private readonly AppConfiguration _appConfiguration;
    private readonly AppSettings _appSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ISystemInformationProvider _systemInformation;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly IFido2Authenticator? _fido2Authenticator;
    private readonly ICertificateStore? _certificateStore;
    private readonly VpnDriverAddress _driverAddress;
    private readonly string _listenerHost;
    private readonly int _connectionTimeout;
    private readonly int _deviceClaimsFrequencySeconds;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly RetryTimer _fallbackCheckTimer = new(FallbackCheckSeconds);
    private CancellationTokenSource? _selection;
    private bool _failoverPending;
    private ReconnectFallbackProfileAction? _reconnectAction;

    /// <summary>
    /// Becomes the status provider's session collection logic.
    /// </summary>
    /// <param name="listenerHost">The loopback address the listener external sign-ins come back to binds.</param>
    /// <param name="connectionTimeout">Seconds a controller request may take.</param>
    /// <param name="deviceClaimsFrequencySeconds">How often a signed-in session sends the device claims again.</param>
    public SessionCollectionLogic(SessionCollection sessionCollection, StatusProvider statusProvider,
        AppConfiguration appConfiguration, AppSettings appSettings, IVersionUpdateLogic versionUpdateLogic,
        ISystemInformationProvider systemInformation, LogPackageHandler logPackageHandler,
        IFido2Authenticator? fido2Authenticator, ICertificateStore? certificateStore, VpnDriverAddress driverAddress,
        string listenerHost, int connectionTimeout, int deviceClaimsFrequencySeconds)
    {
        _sessionCollection = sessionCollection;
        _statusProvider = statusProvider;
        _appConfiguration = appConfiguration;
        _appSettings = appSettings;
        _versionUpdateLogic = versionUpdateLogic;
        _systemInformation = systemInformation;
        _logPackageHandler = logPackageHandler;
        _fido2Authenticator = fido2Authenticator;
        _certificateStore = certificateStore;
        _driverAddress = driverAddress;
        _listenerHost = listenerHost;
        _connectionTimeout = connectionTimeout;
        _deviceClaimsFrequencySeconds = deviceClaimsFrequencySeconds;
        statusProvider.SessionCollectionLogic = this;
    }

    public event Action? OnSendCurrentState;
    public event Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;

    public bool ProfileSelectionOngoing => _selection != null || _sessionCollection.SelectionPending;

    public bool FailoverJustCompleted { get; private set; }

    private SessionLogic? Current => _sessionCollection.CurrentSessionLogic as SessionLogic;

    public bool IsFallbackSession() => Current?.Profile is { Grouping: not null } profile &&
                                       _sessionCollection.GetGroup(profile)[0].Name != profile.Name;

    /// <summary>
    /// The earliest time a controller of the current group was found unavailable; the default when
    /// one of them was not.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup() => Current == null
        ? default
        : _sessionCollection.GetGroup(Current.Profile).Min(_sessionCollection.GetUnavailableAt);

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage) => Current?.Logout(clearCredentials, errorMessage);

    public async Task SuspendAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Current != null)
            {
                await Current.SuspendAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Resume()
    {
        _gate.Wait();
        try
        {
            if (Current is { IsSuspended: true } session)
            {
                session.Resume();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops checking the controllers of a group: the profile asked for is used as it is.
    /// </summary>
    public void AbortProfileSelection() => _selection?.Cancel();

    public void MarkFailoverPending() => _failoverPending = true;

    public void ClearFailoverJustCompleted() => FailoverJustCompleted = false;

    public void PortalBannerShown() => Current?.PortalBannerShown();

    public async Task AddProfileConfigurationUserActionAsync(Func<Task> apply)
    {
        if (Current == null)
        {
            return;
        }

        await RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
        await Current.HandleProfileConfigurationChangedAsync(apply).ConfigureAwait(false);
    }

    public Task RemoveProfileConfigurationUserActionAsync() =>
        Current?.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)) ?? Task.CompletedTask;

    /// <summary>
    /// Processes the sessions about once a second until cancelled; the session then current ends,
    /// which signs it out at the controller.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ProcessAsync(Time.GetTimeInSecondsSinceStart()).ConfigureAwait(false);
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Error($"Session processing failed: {e}");
            }
        }

        await SwitchToAsync(null).ConfigureAwait(false);
    }

    /// <summary>
    /// One round: a selection asked for is made, the current session processed and its user's idle
    /// time evaluated, and a fallback profile's group checked for its first profile.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_sessionCollection.TakeSelection(out var profile))
            {
                await SelectAsync(profile).ConfigureAwait(false);
            }

            if (Current is not { } session)
            {
                return;
            }

            await session.ProcessAsync(currentTime).ConfigureAwait(false);
            await session.EvaluateIdleTimeoutAsync(_appConfiguration.PlatformTools.UserSecondsIdle, currentTime).ConfigureAwait(false);
            await CheckFallbackAsync(session, currentTime).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SelectAsync(Profile? requested)
    {
        if (requested != Current?.Profile)
        {
            await SwitchToAsync(requested == null ? null : await ChooseSessionAsync(requested).ConfigureAwait(false))
                .ConfigureAwait(false);
        }

        if (_failoverPending)
        {
            _failoverPending = false;
            FailoverJustCompleted = true;
        }

        OnFinishProfileSwitch?.Invoke();
        if (Current != null)
        {
            OnProfileSelected?.Invoke(Current.Profile.Name);
        }

        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// The session of the asked profile; inside a group the first one, the asked one first, whose
    /// controller answers, and the asked one when none does or the selection is aborted.
    /// </summary>
    private async Task<SessionLogic> ChooseSessionAsync(Profile requested)
    {
        var group = _sessionCollection.GetGroup(requested);
        if (group.Count == 1)
        {
            return await CreateSessionAsync(requested).ConfigureAwait(false);
        }

        var candidates = group.OrderBy(profile => profile.Name == requested.Name ? 0 : 1)
            .ThenBy(_sessionCollection.GetUnavailableAt).ToList();
        using var selection = _selection = new CancellationTokenSource();
        try
        {
            foreach (var candidate in candidates)
            {
                if (candidate == Current?.Profile)
                {
                    return Current;
                }

                var session = await CreateSessionAsync(candidate).ConfigureAwait(false);
                if (await session.IsControllerReachable(selection.Token).ConfigureAwait(false) != false)
                {
                    return session;
                }

                Log.Info($"Controller of {candidate.ToLogString()} is not reachable.");
                _sessionCollection.Remember(session);
                await session.DisposeAsync().ConfigureAwait(false);
                if (selection.IsCancellationRequested)
                {
                    Log.Info("Profile selection aborted.");
                    break;
                }
            }
        }
        finally
        {
            _selection = null;
        }

        return await CreateSessionAsync(requested).ConfigureAwait(false);
    }

    private async Task SwitchToAsync(SessionLogic? session)
    {
        var previous = Current;
        _sessionCollection.SetCurrent(session);
        _reconnectAction = null;
        if (previous != null && previous != session)
        {
            Log.Info($"Session of {previous.Profile.ToLogString()} ends.");
            await previous.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On a fallback profile, checks now and then whether the first profile of the group answers,
    /// and then offers to go back to it.
    /// </summary>
    private async Task CheckFallbackAsync(SessionLogic session, Time currentTime)
    {
        if (_reconnectAction != null || !IsFallbackSession() || !_fallbackCheckTimer.HasTimedOut(currentTime))
        {
            return;
        }

        _fallbackCheckTimer.RestartTimer(currentTime);
        var first = _sessionCollection.GetGroup(session.Profile)[0];
        var probe = await CreateSessionAsync(first).ConfigureAwait(false);
        var reachable = await probe.IsControllerReachable(CancellationToken.None).ConfigureAwait(false);
        _sessionCollection.Remember(probe);
        await probe.DisposeAsync().ConfigureAwait(false);
        if (reachable != true)
        {
            return;
        }

        Log.Info($"Controller of {first.ToLogString()} is reachable again.");
        var action = _reconnectAction = new ReconnectFallbackProfileAction(first.Name);
        action.OnUserInput += () =>
        {
            if (action.Accepted)
            {
                _sessionCollection.Select(first);
            }
            else
            {
                _ = session.ActionCenter.RemoveActionAsync(action);
            }
        };
        await session.ActionCenter.RequestActionAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// A session of the profile with its own action center, tokens, certificates and controller
    /// link, at the sign-in prompt.
    /// </summary>
    private async Task<SessionLogic> CreateSessionAsync(Profile profile)
    {
        var storage = _appConfiguration.SecureStorage;
        var actionCenter = new ActionCenter();
        var tokens = new TokenProvider();
        var certificates = new CertificateProvider(storage, tokens);
        var deviceClaims = new DeviceClaimsHandler(_systemInformation);
        var controllerApi = new ControllerApi(storage, _systemInformation, certificates, tokens, _appSettings.Setup,
            deviceClaims, new OverrideSrcIpProvider(), _connectionTimeout);
        var loginApi = new ControllerLoginApi(controllerApi, certificates, storage, tokens, false);
        var providerHandlerFactory = new ProviderHandlerFactory(storage, certificates, _listenerHost, actionCenter.SendSamlLink);
        var loginLogicFactory = new LoginLogicFactory(actionCenter, _appSettings, loginApi, storage,
            _appConfiguration.SettingsManager, providerHandlerFactory, _fido2Authenticator, _certificateStore);
        var connectedLogicFactory = new ConnectedLogicFactory(actionCenter, tokens, certificates, deviceClaims,
            controllerApi, providerHandlerFactory, _appSettings, _appConfiguration.SettingsManager, _systemInformation,
            _versionUpdateLogic, _logPackageHandler, _fido2Authenticator, _certificateStore, _driverAddress,
            _deviceClaimsFrequencySeconds);
        var session = await SessionLogic.CreateAsync(actionCenter, profile, tokens, deviceClaims, loginLogicFactory,
            connectedLogicFactory, _appConfiguration, _versionUpdateLogic, _statusProvider, new SessionDetailsHandler(),
            certificates, _appSettings.ClientType, controllerApi, loginApi).ConfigureAwait(false);
        session.UnavailableAt = _sessionCollection.GetUnavailableAt(profile);
        return session;
    }
}
