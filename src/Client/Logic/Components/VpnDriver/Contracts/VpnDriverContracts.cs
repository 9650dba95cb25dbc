using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// What the driver deploys: the sites, each with its entitlement token, and the VPN client
/// certificate (base64 PKCS#12) it connects with.
/// </summary>
public record SiteConfig(List<Site> Sites, string? ClientCertificate);

/// <summary>
/// A control-channel message for a site's gateway.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    public string Id { get; set; } = "";

    public string SiteId { get; set; } = "";

    public JsonDocument? Message { get; set; }
}
