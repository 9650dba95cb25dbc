/*
 * Turns the session's entitlement tokens and VPN certificate into the site config handed to the
 * VPN driver, and holds what the driver reports back. The constructor subscribes to both
 * providers' change events, so each new VPN certificate or new authorization data rebuilds the
 * config and raises OnSiteConfigUpdated; Dispose removes both subscriptions. Reported sites are
 * written through the Sites setter and read with GetSitesOnChange, which clears the change flag.
 * Gateways to reconnect queue up in a list that PopDisconnectedSites empties, and the two pieces
 * of state use separate locks.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Builds the VPN driver's site config from the entitlement tokens and the VPN certificate, again
/// whenever either changes, and keeps the site statuses the driver reports.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Filled by MarkGatewayDisconnected and emptied by PopDisconnectedSites; guarded by locking
    /// the list itself, not this instance.
    /// </summary>
    private readonly List<DisconnectedGateway> _disconnectedGateways = [];
    private Sites? _sites;
    /// <summary>
    /// Set by every write of Sites, even one with an equal value, and cleared by GetSitesOnChange,
    /// so each write is reported as a change exactly once.
    /// </summary>
    private bool _sitesChanged;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
    }

    public event SiteConfigUpdated? OnSiteConfigUpdated;

    public SiteConfig? SiteConfig { get; private set; }

    public bool Suspended { get; set; }

    public Sites? Sites
    {
        get => _sites;
        set
        {
            // The same lock GetSitesOnChange and SetAllSitesDisconnected take, so the sites and
            // the change flag are updated together.
            lock (this)
            {
                _sites = value;
                _sitesChanged = true;
            }
        }
    }

    /// <summary>
    /// A null AuthorizationData makes the lifted comparison null &gt; 0, which is false, so missing
    /// data fails the check like an empty token list.
    /// </summary>
    public bool ArePrerequisitesFulfilled()
        => !Suspended && !string.IsNullOrEmpty(_certificateProvider.VpnCertificate)
                      && _tokenProvider.AuthorizationData?.Tokens.Count > 0;

    public void UpdateSiteConfig()
    {
        // Without authorization data the list is empty, so the config still carries the
        // certificate. Each site keeps its token's raw JWT, and its SPA mode is "none" when the
        // certificate provider gives no key for that token.
        var sites = (_tokenProvider.AuthorizationData?.Tokens ?? []).Select(token =>
            SiteParser.CreateSite(token, new SpaConfigWithMode(_certificateProvider.GetSpa(token))) with
            {
                EntitlementToken = token.Raw
            }).ToList();
        SiteConfig = new SiteConfig(sites, _certificateProvider.VpnCertificate);
        Log.Debug($"Site config updated with {sites.Count} sites.");
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    /// <summary>
    /// The sites the driver reported, and whether they were set since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (this)
        {
            // Before the driver reports anything, an empty Sites is handed out.
            sites = _sites ?? new Sites();
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void SetAllSitesDisconnected()
    {
        lock (this)
        {
            // Keeps every reported site key with status Disconnected and writes through the setter
            // so the change flag is raised; the setter takes the same lock again, which a C# lock
            // allows on the owning thread.
            Sites = new Sites(_sites?.Statuses.ToDictionary(site => site.Key, _ => SiteStatus.Disconnected) ?? []);
        }
    }

    /// <summary>
    /// Asks the driver, at its next cycle, to drop the site's gateway connection and make it again.
    /// </summary>
    public void MarkGatewayDisconnected(DisconnectedGateway gateway)
    {
        lock (_disconnectedGateways)
        {
            _disconnectedGateways.Add(gateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            // Copies before clearing so the caller gets a list that later marks do not change.
            var gateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return gateways;
        }
    }

    public void Dispose()
    {
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
    }

    /// <summary>
    /// Fits the async event signature; the rebuild runs synchronously and the returned task is
    /// already complete.
    /// </summary>
    private Task HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
