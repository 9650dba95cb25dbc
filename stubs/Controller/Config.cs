// Stand-in for the product's controller and its identity providers: configuration file model.
using System.Text.Json;

namespace Controller;

sealed class ControllerConfig
{
    public string? ProfileName { get; init; }
    public int MinApiVersion { get; init; } = 1;
    public double ClaimsTokenMinutes { get; init; } = 60;
    public string? TrustedNetworkCheckDnsSuffix { get; init; }
    public int VpnCertificateDays { get; init; } = 30;
    public int InactivityTimeoutMinutes { get; init; }
    public bool NetworkInactivityTimeoutEnabled { get; init; }
    public List<IdentityProviderConfig> IdentityProviders { get; init; } = [];
    public List<UserConfig> Users { get; init; } = [];
    public List<OtpProviderConfig> OtpProviders { get; init; } = [];
    public List<SiteConfig> Sites { get; init; } = [];
    public string? MessageOfTheDay { get; init; }
    public JsonElement? ClientSettings { get; init; }
    public JsonElement? ProfileSettings { get; init; }
    public string? HelpUrl { get; init; }
    public List<OnDemandClaimConfig> OnDemandClaims { get; init; } = [];
    public List<DeviceScriptConfig> DeviceScripts { get; init; } = [];
    public string? NextCaCertificate { get; init; }
    public string? ClientUpdate { get; init; }
}

sealed record IdentityProviderConfig(Guid Id, string Name, string Type);

sealed record UserConfig(
    string Username, string Password, string IdentityProvider, List<string>? Groups, string? OnBoardingOtp,
    string? TotpSecret, string? RadiusCode, string? Fido2PublicKey, int? PasswordExpiresInDays);

sealed record OtpProviderConfig(Guid Id, string Name, string Kind);

sealed record SiteConfig(
    Guid Id, string Name, string? Description, string Ipv4Prefix, List<string> Routes,
    List<GatewayConfig> Gateways, List<EntitlementConfig> Entitlements);

sealed record GatewayConfig(string Name, string Host, string VpnProtocol, int Weight);

sealed record EntitlementConfig(
    string Name, List<string>? Users, List<string> PolicyNames, List<JsonElement> Actions, List<JsonElement>? Conditions,
    List<JsonElement>? AppShortcuts);

sealed record OnDemandClaimConfig(string Name, string Command, JsonElement? Args);

sealed record DeviceScriptConfig(string Name, string Path);
