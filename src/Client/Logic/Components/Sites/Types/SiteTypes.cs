using Shared.Client.Spa;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The statuses of the sites by site name.
/// </summary>
public class Sites(Dictionary<string, SiteStatus> statuses)
{
    public Sites() : this([])
    {
    }

    public Dictionary<string, SiteStatus> Statuses { get; } = statuses;
}

/// <summary>
/// A site as the VPN driver reports it: "connected" (with the allocated address and the
/// entitlements its gateway grants), "error" (with the error code) or "disconnected".
/// </summary>
public record SiteStatus(string Status, string? Ip = null, List<string>? Access = null, VpnErrorCode Error = VpnErrorCode.None)
{
    public static readonly SiteStatus Disconnected = new("disconnected");

    public override string ToString() => $"{Status} {Ip} [{string.Join(", ", Access ?? [])}] {Error}";
}

public record Site(
    string Name,
    string? AllocatedIpv4,
    string? AllocatedIpv6,
    List<Gateway.Types.Gateway> Gateways,
    List<ConnectionBroker> ConnectionBrokers,
    bool EntitlementBasedRouting,
    List<string> Routes,
    List<string> ExcludedRoutes,
    SpaConfigWithMode SpaConfigWithMode)
{
    /// <summary>
    /// The raw entitlement token the site's gateway checks.
    /// </summary>
    public string? EntitlementToken { get; init; }
}

public record ConnectionBroker(string Name, string Host);
