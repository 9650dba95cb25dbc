/*
 * Holds the decoded contents of the controller's tokens and the session data that come with them.
 * The payload types mirror a token's JSON with settable properties and non-null defaults, and
 * TokenParser fills them; ClaimsToken and EntitlementToken keep the raw token string beside the
 * decoded data for sending on. AuthorizationData parses all entitlement tokens and an optional
 * claims token when constructed and reads its other settings from the contract.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;

namespace Shared.Client.Tokens;

/// <summary>
/// TokenProvider raises its expiry event only when a claims token enters Expired from another
/// value.
/// </summary>
public enum TokenValidity
{
    Valid,
    Expiring,
    Expired
}

/// <summary>
/// The controller's signed statement of who the user is and which claims the user holds.
/// </summary>
public class ClaimsToken(string token, ClaimsInfo info)
{
    /// <summary>
    /// The raw JWT as received, which is what gets sent on; Info is only its decoded payload.
    /// </summary>
    public string Token { get; } = token;

    public ClaimsInfo Info { get; } = info;
}

public class ClaimsInfo
{
    public string TokenId { get; set; } = "";
    public string Username { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public DateTime Expires { get; set; }

    /// <summary>
    /// The O format writes Expires in round-trip ISO 8601 form, including its kind.
    /// </summary>
    public override string ToString() => $"User '{Username}' ({DistinguishedName}), token {TokenId}, expires {Expires:O}";
}

/// <summary>
/// The controller's signed grant of one site's entitlements.
/// </summary>
public class EntitlementToken
{
    /// <summary>
    /// Overwritten by ParseEntitlementToken with the whole token after the payload is read;
    /// UpdateSiteConfig hands it to the VPN driver.
    /// </summary>
    public string Raw { get; set; } = "";
    public SiteInfo SiteInfo { get; set; } = new();
    public TokenInfo TokenInfo { get; set; } = new();
    public SiteEntitlements SiteEntitlements { get; set; } = new();
}

public class SiteInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SpaKey { get; set; }
    public string? SpaKeyName { get; set; }
    public string? Description { get; set; }
    public List<string>? Routes { get; set; }
    public List<string>? ExcludedRoutes { get; set; }
    public List<GatewayInfo> Gateways { get; set; } = [];
    public List<BrokerInfo> ConnectionBrokers { get; set; } = [];
    public bool EntitlementBasedRouting { get; set; }
}

public class GatewayInfo
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string VpnProtocol { get; set; } = "";
    public int Weight { get; set; }
}

public class BrokerInfo
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
}

public class TokenInfo
{
    public string TokenId { get; set; } = "";
    public string? AllocatedIpv4 { get; set; }
    public string? AllocatedIpv6 { get; set; }
}

public class SiteEntitlements
{
    public string SiteName { get; set; } = "";
    public List<Entitlement> Entitlements { get; set; } = [];

    public string ToEntitlementLogString()
        => $"Site '{SiteName}': entitlements {Entitlements.Select(entitlement => entitlement.Name).ToArrayString()}";
}

public class Entitlement
{
    public string Name { get; set; } = "";
    public List<string> PolicyNames { get; set; } = [];
    public List<EntitlementApp> AppShortcuts { get; set; } = [];
}

/// <summary>
/// An app an entitlement gives: its name and its link.
/// </summary>
public class EntitlementApp
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// What the device says about itself; sent unsigned with the claims token.
/// </summary>
public class DeviceClaimsToken
{
    /// <summary>
    /// Get-only but mutable: claims are added to this dictionary, and CreateDeviceClaimsToken
    /// serializes it as the payload of an unsigned JWT.
    /// </summary>
    public Dictionary<string, string> Claims { get; } = new();

    public override string ToString() => Claims.ToArrayString();
}

/// <summary>
/// Assigned to TokenProvider.AuthenticationData, whose setter takes ClaimsToken from here as the
/// session's claims token.
/// </summary>
public record AuthenticationData(
    ClaimsToken ClaimsToken,
    List<OnDemandClaimContract> OnDemandClaims,
    List<DeviceScriptChecksumContract> DeviceScriptChecksums,
    string? OnBoardingCookie,
    List<string> DnsServers,
    List<string> DnsSearchDomains,
    bool BlockLocalDnsRequests,
    bool EnforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract? PasswordWarning,
    int InactivityTimeoutMinutes,
    bool NetworkInactivityTimeoutEnabled);

/// <summary>
/// The controller's answer to an authorization: the entitlement tokens and the settings that come
/// with them.
/// </summary>
public class AuthorizationData(AuthorizationResponseContract contract)
{
    /// <summary>
    /// Parsed once at construction; ParseEntitlementToken catches nothing, so a token without three
    /// parts makes the constructor throw FormatException.
    /// </summary>
    public List<EntitlementToken> Tokens { get; } = contract.Tokens.Select(TokenParser.ParseEntitlementToken).ToList();
    /// <summary>
    /// Null when the contract has no claims token; a malformed one throws
    /// InvalidClaimsTokenException from the constructor.
    /// </summary>
    public ClaimsToken? ClaimsToken { get; } = contract.ClaimsToken?.ParseClaimsToken();
    /// <summary>
    /// Re-evaluated on each enumeration, in the order of Tokens.
    /// </summary>
    public IEnumerable<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements);
    /// <summary>
    /// This and the members below read the contract on each access rather than copying at
    /// construction.
    /// </summary>
    public string? MessageOfTheDay => contract.MessageOfTheDay;
    public ControllerDefinedClientSettings? ClientSettings => contract.ClientSettings;
    public ProfileSettingsContract? ProfileSettings => contract.ProfileSettings;
    public string? HelpUrl => contract.HelpUrl;
    public string? ProxyAutoConfigUrl => contract.ProxyAutoConfigUrl;
    public bool ProxyAutoConfigPersist => contract.ProxyAutoConfigPersist;
    public string? TrustedNetworkCheckDnsSuffix => contract.TrustedNetworkCheckDnsSuffix;
    public List<object> RingfenceRules => contract.RingfenceRules;
    public string? ClientUpdateUrl => contract.ClientUpdateUrl;
    public bool ForceClientUpdate => contract.ForceClientUpdate;
}
