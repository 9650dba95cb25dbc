/*
 * Connects the UI layer to the session logic. UI calls for logout, suspend, resume, profile
 * switching, settings and updates are forwarded to SetupLogic, SessionCollectionLogic, the
 * settings manager and related services, and most of them end by raising OnSendCurrentState so the
 * UI can pull fresh state. Properties that depend on the session read the collection's current
 * session on every access and fall back to default objects when there is none. When the collection
 * announces a session change, handlers move from the outgoing session's action center and details
 * handler to the new one. SessionCollectionLogic must be assigned after construction and before
 * any member that uses it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    public event SuspendOrResumeDelegate? OnSuspendOrResume;
    public event CleanUpStateDelegate? OnCleanUpState;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event SendStoredSettingsDelegate? OnSendStoredSettings;
    public event ShutdownDelegate? OnShutdown;

    public event ReadyDelegate? OnReady;
    
    
    /// <summary>
    /// Awaited through NotifyOnPendingConsumerActionsUpdatedAsync before the current state is sent.
    /// </summary>
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event LogoutDelegate? OnLogout;
    /// <summary>
    /// Its delegate list as it stands is attached to the current session's SessionDetailsHandler on
    /// each session change, so a handler subscribed later only reaches a session after the next
    /// change.
    /// </summary>
    public event Action? OnWebStatusUpdated;

    public SetupLogic SetupLogic { get; }
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Set when a web profile reload is requested while the status is not Idle; only Logout reads
    /// and clears it.
    /// </summary>
    private bool _profilesNeedReload;
    private readonly SessionCollection _sessionCollection;
    
    private SessionCollectionLogic? _sessionCollectionLogic;
    /// <summary>
    /// Each assignment subscribes to the new instance without detaching from the previous one. The
    /// getter returns the field unchecked, so reading it before any assignment gives null.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic!;
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            // Stores the selected profile id in the settings manager.
            _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
        }
    }
    
    /// <summary>
    /// Read fresh on every access, so the properties below follow session changes without caching.
    /// </summary>
    private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
    
    public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;
    
    /// <summary>
    /// With no session, all callers share one default store owned by this instance.
    /// </summary>
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
    private readonly AppShortcutStore _defaultShortcutStore = new();
    
    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
    
    public string? HelpUrl => CurrentSessionLogic?.HelpUrl;
    
    public bool ShouldAutoLogin { get; set; }
    /// <summary>
    /// Assumes a current session exists; with none, the null-forgiving access throws
    /// NullReferenceException.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic!.Profile.Grouping != null;

    public SessionDetailsHandler SessionDetailsHandler =>
        CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

    /// <summary>
    /// With no current session the status is Idle.
    /// </summary>
    public ConnectionStatus ConnectionStatus =>
        CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

    public string? CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;
    public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

    /// <summary>
    /// Reads the backing field directly, so it throws NullReferenceException if
    /// SessionCollectionLogic was never assigned.
    /// </summary>
    public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();
    public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
    
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Subscribes to setup updates, log saving, secure storage reloads, session changes and the
    /// start of profile switches; the SessionCollectionLogic events are hooked later, in its
    /// setter.
    /// </summary>
    public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager,
        ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
        IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        _versionUpdateLogic = versionUpdateLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;

        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;

        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public List<IAction> GetPendingConsumerActions()
    {
        // Never returns null: with no action center it returns a new empty list.
        return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    public void HandleIsClientUpdatingState(bool isUpdating)
    {
        AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
        SendCurrentState();
    }

    private void HandleOnStartProfileSwitch()
    {
        // Stamps the start of the switch with the local time and pushes state at once.
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
        {
            SwitchingStatus = ProfileSwitching.Switching, Timestamp = DateTimeOffset.Now
        };

        SendCurrentState();
    }

    private void HandleOnFinishProfileSwitch()
    {
        // Only a switch still marked Switching moves to Done; unlike the start handler, this
        // handler sends no state.
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
            {
                SwitchingStatus = ProfileSwitching.Done, Timestamp = DateTimeOffset.Now
            };
        }
    }

    /// <summary>
    /// Detaches from the session that ActionCenter and SessionDetailsHandler resolve to at this
    /// moment, then attaches to the incoming sessionLogic.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic? sessionLogic)
    {
        if (ActionCenter != null)
        {
           ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
           ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
           ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
           ActionCenter.OnSendCurrentState -= SendCurrentState;
        }
        
        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;
        }
        
        // A null incoming session leaves every handler detached until a later change supplies a
        // session.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }
       
        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;
        // Raised once right after attaching, so subscribers hear of the switch without waiting for
        // the new session to raise it.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");
        // Routes the new action center's action, link and state events through this class's own
        // events.
        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }
    
    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }
    
    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }
    
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials, null);
        
        // Carries out a reload deferred by ReloadWebProfiles. The flag is cleared first and the
        // reload task is not awaited, so Logout returns before the reload finishes.
        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            // Reload profiles to immediately redistribute web status if needed
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        // Listeners are notified only after suspension completes; Resume below does the same
        // synchronously.
        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);
        // The returned task is not awaited, so the switch continues after this call returns.
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection() => _sessionCollectionLogic!.AbortProfileSelection();

    public bool ProfileSelectionOngoing => _sessionCollectionLogic!.ProfileSelectionOngoing;

    public void MarkCollectiveFailoverPending() => _sessionCollectionLogic!.MarkFailoverPending();

    public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic!.FailoverJustCompleted;

    public void ClearCollectiveFailoverJustCompleted() => _sessionCollectionLogic!.ClearFailoverJustCompleted();

    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        // Example: a signal that arrives while the status is anything but Idle only sets the flag,
        // and the reload waits for the next Logout; a signal while Idle starts the reload at once,
        // without awaiting it.
        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    public void ClearProfiles()
    {
        // Starts one removal per profile and discards each task, so ClearProfiles returns before
        // the removals finish.
        foreach (var profile in _sessionCollection.Profiles)
        {
            _ = SetupLogic.RemoveProfileAsync(profile);
        }
    }

    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    public void Ready(ReadyParams readyParams)
    {
        // The parameters are serialised only when debug logging is on.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
        }
        
        Log.Trace("Received ready");
        // A null or empty blob leaves the stored settings untouched.
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            // Copies two values from the freshly loaded settings into AppSettings. When the intro
            // is suppressed, the banner is marked as shown on the current session's details, or on
            // the default handler if there is no session.
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            if (AppSettings.NoIntroMessage)
            {
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }
        
        OnReady?.Invoke();
        SendCurrentState();
        // After first Ready send current state with stored blob and then try to handle autologin using stored credentials.
        ShouldAutoLogin = readyParams.AutoLogin;
    }

    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        // UpdateSettings persists the change and sends state, unless the process runs as a
        // service.
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    public void SetLocale(string locale)
    {
        Log.Info($"Setting locale to {locale}.");
        // Only the language changes here; nothing is persisted and no state is sent.
        Resources.I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser,
        string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        // The version is only logged, and the host is kept in AppSettings rather than passed to
        // the provider.
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public Task<string?> SaveLogsAsync() => _logPackageHandler.SaveLogsAsync();

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");
        // As a service, nothing is persisted and no state is sent, yet the caller's change to
        // AppSettings stays in memory.
        if (_settingsManager.IsService)
        {
            // Settings shouldn't be changed by the service
        }
        else
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning pin caching off removes the cached PIN from the selected profile's
            // certificate, but only when its identity provider is a CertificateProvider; for other
            // providers the as-cast gives null and nothing happens.
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate
                    ?.RemoveCertificatePin();
            }
            SendCurrentState();
        }
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    public async Task<(bool Succeeded, ErrorMessage? Error )> StartUpdatingAsync()
    {
        // State is sent twice: once with the updating flag set before the update starts, and once
        // with the outcome.
        AppSettings.UpdateClientData.IsClientUpdating = true;
        SendCurrentState();
        (bool succeeded, ErrorMessage? errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();
        // A failure assumes a non-null error message, records its text and clears the updating
        // flag; a success leaves IsClientUpdating true.
        if (succeeded)
        {
            AppSettings.UpdateClientData.HasError = false;
            AppSettings.UpdateClientData.ErrorMessage = null;
        }
        else
        {
            AppSettings.UpdateClientData.HasError = true;
            AppSettings.UpdateClientData.ErrorMessage = errorMessage!.Message;
            AppSettings.UpdateClientData.IsClientUpdating = false;
        }
        SendCurrentState();

        return (succeeded, errorMessage);
    }
    
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract? profileSettings, ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {

        Log.Trace("[NotifyOnProfileConfigurationReceived]");
        
        // A null settings object or a null collective identifier ends the call early, without
        // sending state.
        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }
        
        // This only ever sets ShouldAutoLogin to true; a false argument keeps the earlier value.
        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }
        
        // HandleProfileConfiguration reports whether the user must confirm. If so, a user action
        // is queued whose callback applies the configurations saved on disk; otherwise any pending
        // one is removed.
        var needsUserAction = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);

        if (needsUserAction)
        {
            await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() =>
                SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            
        }
        else
        {
            // Clean if version from controller is the same as on disk, if user action is created from unexpected provider order, it will be resolved by HandleProfileConfiguration.
            await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync()
                .ConfigureAwait(false);
        }
        
        // After the ConfigureAwait(false) branch, this call may run off the original context.
        SendCurrentState();
    }
    
    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        // Subscribers are awaited through the InvokeAsync extension before state is sent.
        await OnPendingConsumerActionsUpdatedAsync.InvokeAsync().ConfigureAwait(false);
        SendCurrentState();
    }
    
    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");
        
        // Without an instance, only the first subscriber is called, dynamically, with a null
        // instance; with an instance, every subscriber receives it. Example: two subscribers and a
        // null instance give exactly one call.
        if (instance == null)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }
    
    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        // Lets the current session, if any, write its extra info to the temp directory, then
        // returns the shortcut store, current or default, for the log package.
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }
}
