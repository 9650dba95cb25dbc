/*
 * Keeps what the UI shows for one signed-in session in a single SessionDetails object and raises
 * both update events after each change to it. The token, suspend, resume and portal-banner calls
 * set fields directly. UpdateSites compares the new sites with the stored ones, so it only raises
 * events when something shown actually changed. CleanUp puts most fields back to empty but leaves
 * PortalBannerShown as it is. Entitlements are kept outside SessionDetails and handed out by
 * GetEntitlementsContracts.
 */
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows of a signed-in session: the user, the sites and their entitlements, which
/// sites are unreachable, whether the session is suspended, and whether the portal banner was shown.
/// </summary>
public class SessionDetailsHandler
{
    /// <summary>
    /// Replaced by a new list on each update, so a list returned earlier by
    /// GetEntitlementsContracts keeps its old contents.
    /// </summary>
    private List<SiteEntitlements> _entitlements = [];

    public event Action? OnWebStatusUpdated;
    public event Action? OnSessionDetailsUpdated;
    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void OnNewClaimsToken(ClaimsToken claimsToken)
    {
        SessionDetails.Username = claimsToken.Info.Username;
        SessionDetails.ClaimsTokenExpires = claimsToken.Info.Expires;
        // A new token clears the expired flag an earlier expiry set.
        SessionDetails.ClaimsTokenExpired = false;
        Updated();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        Updated();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        _entitlements = authorizationData.SiteEntitlements.ToList();
        Updated();
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        Updated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        Updated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        Updated();
    }

    /// <summary>
    /// Takes the sites as they are now; a change of the unreachable ones is passed on to the
    /// gateways.
    /// </summary>
    public void UpdateSites(List<SiteDetails>? sites)
    {
        sites ??= [];
        var unreachable = sites.Where(site => !site.Connected).Select(site => site.Name).ToList();
        // The comparison keeps order and covers only these five fields, so the same two sites in
        // swapped order count as a change. It must run before the stored sites are overwritten
        // below.
        var changed = !sites.Select(site => (site.Name, site.Connected, site.AllocatedIpv4, site.Description, site.EntitlementCount))
            .SequenceEqual(SessionDetails.Sites.Select(site => (site.Name, site.Connected, site.AllocatedIpv4, site.Description, site.EntitlementCount)));
        // Also order-sensitive, and also compared before the stored list is replaced.
        var unreachableChanged = !unreachable.SequenceEqual(SessionDetails.UnreachableSites);
        SessionDetails.Sites = sites;
        SessionDetails.UnreachableSites = unreachable;
        if (unreachableChanged)
        {
            Log.Debug($"Unreachable sites: {string.Join(", ", unreachable)}");
            // The first list is always empty; only the current unreachable names go out, e.g. site
            // A connected and site B not gives ["B"].
            OnSitesUnreachableUpdated?.Invoke([], unreachable);
        }

        // Whenever the unreachable names changed, this is true as well, because they come from the
        // compared Name and Connected.
        if (changed)
        {
            Updated();
        }
    }

    public void CleanUp()
    {
        _entitlements = [];
        SessionDetails.Username = null;
        SessionDetails.ClaimsTokenExpires = null;
        SessionDetails.ClaimsTokenExpired = false;
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        SessionDetails.Sites = [];
        SessionDetails.UnreachableSites = [];
        Updated();
    }

    public List<SiteEntitlements> GetEntitlementsContracts() => _entitlements;

    private void Updated()
    {
        OnSessionDetailsUpdated?.Invoke();
        // Every change raises both events, the session-details one first.
        OnWebStatusUpdated?.Invoke();
    }
}

public class SessionDetails
{
    public string? Username { get; set; }

    public DateTime? ClaimsTokenExpires { get; set; }

    public bool ClaimsTokenExpired { get; set; }

    public bool Suspended { get; set; }

    public bool SuspendedByPolicy { get; set; }

    public bool PortalBannerShown { get; set; }

    public List<SiteDetails> Sites { get; set; } = [];

    public List<string> UnreachableSites { get; set; } = [];
}

/// <summary>
/// A site as the UI shows it.
/// </summary>
public class SiteDetails(string name, bool connected, string? allocatedIpv4)
{
    public string Name { get; } = name;

    public bool Connected { get; } = connected;

    public string? AllocatedIpv4 { get; } = allocatedIpv4;

    public string? Description { get; set; }

    public int EntitlementCount { get; set; }
}
