/*
 * Keeps two shortcut lists under one lock: one rebuilt from every entitlement token update and one
 * replaced by every gateway app update, both arriving through event handlers. ProcessAsync merges
 * them into a fresh store, taking entitlement shortcuts of connected sites and gateway shortcuts
 * only while some site is connected. When the result differs from the action center's store, it
 * swaps the store in and sends the action center's state. Dispose detaches the handlers and clears
 * the store.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The session's app shortcuts: those the entitlements of the connected sites give and, while a
/// site is connected, those the gateways send. The action center holds them for the UI.
/// </summary>
public class ClientAppLogic
{
    /// <summary>
    /// Source of gateway shortcuts; these are not filtered by site, unlike entitlement shortcuts.
    /// </summary>
    private const string GatewaySource = "gateway";
    private readonly ActionCenter _actionCenter;
    private readonly ITokenProvider _tokenProvider;
    private readonly SitesLogic _sitesLogic;
    private readonly object _lock = new();
    private List<AppShortcut> _entitlementApps = [];
    private List<AppShortcut> _gatewayApps = [];

    public ClientAppLogic(ActionCenter actionCenter, ITokenProvider tokenProvider, SitesLogic sitesLogic)
    {
        _actionCenter = actionCenter;
        _tokenProvider = tokenProvider;
        _sitesLogic = sitesLogic;
        // An empty store to start with means the first ProcessAsync sends state only when there is
        // a shortcut to show.
        _actionCenter.AppShortcutStore = new AppShortcutStore();
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _sitesLogic.OnAppUpdate += HandleAppUpdate;
    }

    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        // Id joins site, entitlement and app names, e.g. "hq/dev/wiki"; Source is the site name,
        // which ProcessAsync matches against connected sites.
        var apps = siteEntitlements.SelectMany(site => site.Entitlements.SelectMany(entitlement => entitlement.AppShortcuts.Select(app =>
            new AppShortcut($"{site.SiteName}/{entitlement.Name}/{app.Name}", app.Name, app.Url, site.SiteName)))).ToList();
        lock (_lock)
        {
            _entitlementApps = apps;
        }
    }

    /// <summary>
    /// Shows the shortcuts anew when they changed.
    /// </summary>
    public Task ProcessAsync()
    {
        // A null site list counts as no connected site, which hides every shortcut.
        var connected = _sitesLogic.GetSites()?.Where(site => site.Connected).Select(site => site.Name).ToHashSet() ?? [];
        var store = new AppShortcutStore();
        lock (_lock)
        {
            // The lists are read under the lock, because the handlers may replace them at the same
            // time.
            store.Shortcuts.AddRange(_entitlementApps.Where(app => connected.Contains(app.Source))
                .Concat(connected.Count > 0 ? _gatewayApps : []));
        }

        // Record equality compares id, name, link and source in order, so a mere reordering also
        // counts as a change and is sent.
        if (!store.Shortcuts.SequenceEqual(_actionCenter.AppShortcutStore?.Shortcuts ?? []))
        {
            Log.Info($"App shortcuts: {string.Join(", ", store.Shortcuts.Select(app => app.Name))}");
            _actionCenter.AppShortcutStore = store;
            _actionCenter.SendCurrentState();
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _sitesLogic.OnAppUpdate -= HandleAppUpdate;
        _actionCenter.AppShortcutStore = null;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        ParseEntitlementToken(authorizationData.SiteEntitlements);
        return Task.CompletedTask;
    }

    private void HandleAppUpdate(AppsContract apps)
    {
        // The key of the gateway's dictionary becomes the shortcut id.
        var shortcuts = apps.Apps.Select(app => new AppShortcut(app.Key, app.Value.Name, app.Value.Url, GatewaySource)).ToList();
        lock (_lock)
        {
            _gatewayApps = shortcuts;
        }
    }
}
