/*
 * Shapes of the controller's REST requests and responses. The only behavior is
 * ParseAuthorizationData, which builds an AuthorizationData from an authorization response.
 * Several fields have the shapes other shown code takes, for example the on-demand claims and
 * script checksums that DeviceClaimsHandler consumes.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts;

// Request and response bodies of the controller's REST API, camelCase on the wire.

public class LoginContract
{
    public string ProviderName { get; set; } = "";
    public string? DeviceId { get; set; }
    public string? Hostname { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public SignedData? SignedData { get; set; }
    /// <summary>
    /// Matches the onBoardingCookie that ControllerCoreApi.GetClaimsToken accepts and the cookie an
    /// authentication response may carry back.
    /// </summary>
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
}

public class OnBoardingOtp
{
    public string Otp { get; set; } = "";
    /// <summary>
    /// An optional state to send with the OTP, the same kind of value as the radiusState that
    /// OnBoardWithOtp takes.
    /// </summary>
    public string? State { get; set; }
}

public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; } = "";
    /// <summary>
    /// The claims and checksums have the list types
    /// IDeviceClaimsHandler.StartDeviceClaimsUpdateAsync takes.
    /// </summary>
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];
    public List<string> VerifiedDnsNamesJwts { get; set; } = [];
    public string? OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; } = [];
    public List<string> DnsSearchDomains { get; set; } = [];
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

public class PasswordWarningContract
{
    public string Message { get; set; } = "";
    public DateTime Expires { get; set; }
}

/// <summary>
/// Args may be null; DeviceClaimsHandler acts only on Command "runScript" and reads the script name
/// from the "script" key.
/// </summary>
public record OnDemandClaimContract(string Name, string Command, Dictionary<string, string>? Args);

/// <summary>
/// Sha256 is hex, compared ignoring case with the SHA-256 of the decoded script bytes.
/// </summary>
public record DeviceScriptChecksumContract(string Name, string Sha256);

/// <summary>
/// Content is the script as base64, decoded before hashing and running.
/// </summary>
public record DeviceScriptFileContract(string Name, string Content);

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = [];
}

public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }
    public List<string> Names { get; set; } = [];
    public List<string> Hashes { get; set; } = [];
}

public class AuthorizationResponseContract
{
    public List<string> Tokens { get; set; } = [];
    public string? ClaimsToken { get; set; }
    public string? MessageOfTheDay { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public List<object> RingfenceRules { get; set; } = [];
    /// <summary>
    /// A URL and force flag of the shape VersionUpdateLogic.TriggerVersionUpdateAsync takes.
    /// </summary>
    public string? ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }

    /// <summary>
    /// Builds a new AuthorizationData from this response on every call.
    /// </summary>
    public AuthorizationData ParseAuthorizationData() => new(this);
}

/// <summary>
/// Client settings the controller decides.
/// </summary>
public record ControllerDefinedClientSettings
{
    public Toggle KeepMeSignedIn { get; init; }
    public Toggle SamlAutoSignIn { get; init; }
    public Toggle AutoStart { get; init; }
}

/// <summary>
/// The profiles an administrator configures for the client, in a version; forced ones apply
/// without asking the user.
/// </summary>
public record ProfileSettingsContract(bool ControlledByAdmin, bool Force, int Version, List<ProfileSettingContract>? Profiles);

/// <summary>
/// A profile link the controller configures.
/// </summary>
public record ProfileSettingContract(string Name, string Url);

public class CertificateContract
{
    public string? Certificate { get; set; }
}

public class PublicKeyContract
{
    public string PublicKey { get; set; } = "";
}

/// <summary>
/// An identity provider's details: its SAML sign-in page, its OIDC endpoints and client id, or for
/// a certificate provider a fresh challenge to sign.
/// </summary>
public class ProviderNameObject
{
    /// <summary>
    /// GetIdentityProviderById looks a provider up by this Guid, and GetIdentityProviderByName
    /// looks it up by Name.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? LoginUrl { get; set; }
    public string? AuthorizationEndpoint { get; set; }
    public string? TokenEndpoint { get; set; }
    public string? ClientId { get; set; }
    public string? Challenge { get; set; }
}

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }
    public string ProviderId { get; set; } = "";
}

public class OtpInitializationResponseContract
{
    public string? Type { get; set; }
    public string Secret { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string OtpAuthUrl { get; set; } = "";
    public string InputType { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
    public string State { get; set; } = "";
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string Challenge { get; set; } = "";
    public bool IsRegistrationFlow { get; set; }
}

public class OtpContract
{
    public string ClaimSuffix { get; set; } = "";
    public string Otp { get; set; } = "";
    /// <summary>
    /// A Guid here, while OtpInitializeRequestContract and EnterPasswordContract carry their
    /// provider id as a string.
    /// </summary>
    public Guid ProviderId { get; set; }
}

/// <summary>
/// Adds the state value that OnBoardWithOtp takes as radiusState.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    public string State { get; set; } = "";
}

public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; } = "";
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public SignedData? SignedData { get; set; }
    /// <summary>
    /// Only one proof field is expected to be filled, matching the identity provider's type, with
    /// the claim suffix naming the claim it adds.
    /// </summary>
    public string? ProviderId { get; set; }
}

/// <summary>
/// Data signed with the user's certificate, proving the certificate at sign-in or for a password
/// remedy: the certificate (base64 DER), the data and the signature (base64).
/// </summary>
public record SignedData(string Certificate, string Data, string Signature);
