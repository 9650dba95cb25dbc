/*
 * Owns at most one connected ControllerFetcher for the current controller and forwards each API
 * call to it. Initialize and ReinitializeFetcher first dispose of any previous fetcher, then
 * connect a new one and keep it with its URL only when Connect succeeds. After a failed connect
 * IsInitialized is false, while the earlier ControllerUrl remains. Any forwarded call before a
 * successful connect or after CleanUp throws InvalidOperationException. GetCaCertificate alone
 * uses a short-lived fetcher of its own with no CA certificate.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Holds the REST client of the current controller. Initializing connects to the controller, which
/// checks its certificate against the CA certificate.
/// </summary>
public class ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
{
    /// <summary>
    /// The controller API version this client speaks.
    /// </summary>
    public const int ApiVersion = 1;

    /// <summary>
    /// Null until a connect succeeds, and again after CleanUp.
    /// </summary>
    private ControllerFetcher? _fetcher;

    /// <summary>
    /// Set only when a connect succeeds; CleanUp leaves it as it was.
    /// </summary>
    public ControllerUrl? ControllerUrl { get; private set; }

    public bool IsInitialized => _fetcher != null;

    /// <summary>
    /// Forwarded calls go through this guard, so they fail fast instead of using a missing
    /// connection.
    /// </summary>
    private ControllerFetcher Fetcher => _fetcher ?? throw new InvalidOperationException("The controller API is not initialized.");

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        => ReinitializeFetcher(controllerUrl, ApiVersion, caCertificate);

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        // The old connection is closed before connecting, so a failed reconnect leaves no fetcher
        // at all.
        CleanUp();
        var fetcher = CreateFetcher(controllerUrl, apiVersion, caCertificate);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            // The failed fetcher is disposed and the original exception goes to the caller
            // unchanged.
            fetcher.Dispose();
            throw;
        }

        _fetcher = fetcher;
        ControllerUrl = controllerUrl;
    }

    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Does nothing when no fetcher exists.
    /// </summary>
    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// Fetches the CA certificate over a connection that accepts any server certificate: the
    /// caller checks the answer against the fingerprint it trusts.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // Never connected through Connect, and disposed as soon as the certificate is read; it
        // does not touch the current fetcher.
        using var fetcher = CreateFetcher(controllerUrl, ApiVersion, null);
        return fetcher.GetCaCertificate();
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie)
        => Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        => Fetcher.Authorize(claimsToken, deviceClaimsToken);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        => Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo,
        string otp, string? radiusState, int timeout)
        => Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, timeout);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password)
        => Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        => Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        => Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);

    /// <summary>
    /// With the claims token bound in a lambda, this fits the download function DeviceClaimsHandler
    /// takes.
    /// </summary>
    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        => Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string hostname)
        => Fetcher.UploadLogsAsync(claimsToken, filePath, id, hostname);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, int apiVersion, string? caCertificate)
        => new(new RestFetcher(controllerUrl.Url, caCertificate, () => overrideSrcIpProvider.OverrideSrcIp, connectionTimeout, apiVersion),
            controllerUrl.Url.Host);
}
