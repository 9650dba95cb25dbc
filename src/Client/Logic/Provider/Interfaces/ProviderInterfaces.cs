using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

/// <summary>
/// Which certificate the next controller round must renew.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}

public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);

    string GetNextCaCertificate();
}

public interface IVpnCertificateFetcher
{
    string SignVpnCertificate(string rsaPublicKey);
}

/// <summary>
/// Holds the controller's CA certificate and the user's VPN certificate.
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

    string CaCertificate { get; set; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    string VpnCertificate { get; }

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void CleanLoginTokens();

    /// <summary>
    /// Stores the controller's next CA certificate, if it has one.
    /// </summary>
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}

/// <summary>
/// A key pair in PEM form.
/// </summary>
public record KeyPair(string PrivateKey, string PublicKey);

public interface ISslProvider
{
    KeyPair GenerateKeyPair();

    /// <summary>
    /// The client certificate, key included, to hand to the VPN driver.
    /// </summary>
    string CreateCertificate(KeyPair keyPair, string signedCertificate);
}

/// <summary>
/// Holds the session's tokens and their validity.
/// </summary>
public interface ITokenProvider
{
    event Action<ClaimsToken>? OnClaimsTokenUpdated;

    event Action? OnClaimsTokenExpired;

    event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    ClaimsToken? ClaimsToken { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    AuthenticationData? AuthenticationData { get; set; }

    AuthorizationData? AuthorizationData { get; set; }

    EntitlementToken? GetEntitlementToken(string siteName);

    /// <summary>
    /// Forgets the tokens of the session that ended.
    /// </summary>
    void CleanUp();
}

public delegate void SiteConfigUpdated(SiteConfig siteConfig);

/// <summary>
/// The sites to hand to the VPN driver and the statuses the driver reports for them.
/// </summary>
public interface ISiteStatusProvider
{
    event SiteConfigUpdated? OnSiteConfigUpdated;

    SiteConfig? SiteConfig { get; }

    Sites? Sites { get; set; }

    bool Suspended { get; }

    /// <summary>
    /// A VPN certificate and entitlement tokens are there, and the session is not suspended.
    /// </summary>
    bool ArePrerequisitesFulfilled();

    /// <summary>
    /// The gateways marked disconnected since the last call.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedSites();

    void SetAllSitesDisconnected();
}
