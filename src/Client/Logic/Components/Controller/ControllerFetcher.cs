/*
 * Wraps a REST fetcher with typed calls to a controller for authentication, OTP, authorization,
 * certificates, identity providers, device scripts, log upload and logout. Each call builds a
 * "VERB:path" location string, and most attach a bearer header built from the claims token, so
 * callers must already hold the token a call needs. All synchronous calls go through Request,
 * which turns an HTTP not-acceptable reply into an API-version error. Authentication replies pass
 * through one shared step that drops device-script data unless a signed list of DNS names proves
 * the configured hostname. The only mutable state is a flag that switches OTP seed setup from POST
 * to GET after the controller rejects POST.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

using Shared.Cryptography;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerFetcher : IControllerFetcher
{
    /// <summary>
    /// Transport for every call; the constructor stores it, and Dispose releases it.
    /// </summary>
    private IRestFetcher _fetcher;
    /// <summary>
    /// Hostname this fetcher talks to; it is matched by plain name or by hash against the verified
    /// DNS names in authentication replies.
    /// </summary>
    private string _hostname;

    private const string UriAuthentication = "/authentication/";

    private const string UriAuthenticationRefresh = "/authentication/refresh-token";

    /// <summary>
    /// Filled by string.Format with the provider Guid, so the id travels in the query string rather
    /// than a request body.
    /// </summary>
    private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";

    private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";

    private const string UriOtpAuthentication = "/authentication/otp/";

    private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";

    private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";

    private const string UriAuthorization = "/authorization/";

    private const string UriEnterPassword = "/authentication/enter-password";

    private const string UriSignCertificate = "/certificate-authority/csr/client/";

    private const string UriCaCertificate = "/certificate-authority/ca/";

    private const string UriNextCaCertificate = "/certificate-authority/ca/next";

    private const string UriProviderNames = "/identity-providers/";

    private const string UriProviderNamesId = "/identity-providers/by-id/";

    private const string UriDeviceScriptsDownload = "/device-scripts/download";

    /// <summary>
    /// Placeholder {0} takes the log id and {1} the controller hostname; UploadLogsAsync inserts
    /// both as given, without escaping.
    /// </summary>
    private const string UriUploadLogs = "/logs/{0}?hostname={1}";

    private const string UriLogout = "/authentication/logout/";

    /// <summary>
    /// Set to true the first time POST-based OTP seed setup gets HttpNotAllowedException. From then
    /// on InitializeOtpSeed goes straight to the GET route, and nothing here resets it.
    /// </summary>
    private bool _oldController;

    public ControllerFetcher(IRestFetcher fetcher, string hostname)
    {
        _fetcher = fetcher;
        _hostname = hostname;
    }

    public void Connect()
    {
        _fetcher.Connect();
    }

    public void Dispose()
    {
        _fetcher?.Dispose();
    }

    /// <summary>
    /// Builds the header that authorized calls attach. The device claims token, when given, is
    /// turned into a string by TokenParser and sent beside the claims token in one contract.
    /// </summary>
    private static AuthorizationHeader CreateAuthorizationHeader(
        ClaimsToken claimsToken,
        DeviceClaimsToken? deviceClaimsToken = null)
    {
        AuthTokenContract authTokenContract;
        if (deviceClaimsToken is not null)
        {
            authTokenContract = new AuthTokenContract
            { 
                ClaimsToken = claimsToken.Token, 
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken) 
            };
        }
        else
        {
            authTokenContract = new AuthTokenContract { ClaimsToken = claimsToken.Token };
        }

        var authorizationHeader = new AuthorizationHeader
        {
            Authorization = CreateAuthorizationBearer(authTokenContract),
        };

        // Logs only the length of the header value, so the token itself stays out of the debug
        // log.
        Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
        return authorizationHeader;
    }

    /// <summary>
    /// Serializes the contract to UTF-8 JSON and Base64-encodes it behind "Bearer ". For example,
    /// 300 bytes of JSON become 4 × ceil(300/3) = 400 Base64 characters, giving a 407-character
    /// header value.
    /// </summary>
    private static string CreateAuthorizationBearer(AuthTokenContract authTokenContract)
    {
        var authTokenJson = JsonSerializer.SerializeToUtf8Bytes(authTokenContract);
        return "Bearer " + Convert.ToBase64String(authTokenJson);
    }

    /// <summary>
    /// Single path for synchronous controller calls. The location carries the verb as a prefix such
    /// as "GET:" or "POST:", and extraTimeout goes to the fetcher unchanged. A not-acceptable reply
    /// is rethrown as ControllerApiVersionIncompatibleException carrying the error contract parsed
    /// from the body. Every other exception propagates unchanged.
    /// </summary>
    private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0)
        where TOut : new()
    {
        try
        {
            return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
        }
        catch (HttpNotAcceptableException exception)
        {
            var apiError = NotAcceptableRestErrorContract.FromBody(exception.Body);
            throw new ControllerApiVersionIncompatibleException(exception.Message, exception, apiError);
        }
    }

    public void ResetConnection()
    {
        _fetcher.ResetConnection();
    }

    /// <summary>
    /// Returns the parsed contract plus a flag telling whether the second embedded key verified it.
    /// The first key is tried first, and the second only after a CryptographicException. A
    /// FormatException from either attempt, or a second CryptographicException, makes it return
    /// (null, false).
    /// </summary>
    private static (VerifiedDnsNamesContract?, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
    {
        try
        {
            try
            {
                return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(
                    jwt,
                    """
                    -----BEGIN PUBLIC KEY-----
                    MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq
                    ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY
                    sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv
                    j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1
                    LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE
                    7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c
                    Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY
                    h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF
                    d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn
                    h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu
                    Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw
                    F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==
                    -----END PUBLIC KEY-----
                    """),
                    false);
            }
            catch (CryptographicException exception)
            {
                // Fallback key; a success here returns true as the flag, and the caller then
                // applies the shorter validity limit.
                try
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {exception.Message}. " +
                        "Will try with the test key.");
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(
                        jwt,
                        """
                        -----BEGIN PUBLIC KEY-----
                        MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc
                        e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v
                        9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47
                        jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo
                        vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3
                        UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK
                        4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE
                        I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA
                        vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/
                        +mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ
                        uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J
                        MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==
                        -----END PUBLIC KEY-----
                        """),
                        true);
                }
                catch (CryptographicException)
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. " +
                        $"{exception.Message}. Ignoring it.");
                }
            }
        }
        catch (FormatException exception)
        {
            Log.Warn($"Format error on Verified DNS Names JWT. {exception.Message}. Ignoring it.");
        }

        // Reached only when no key verified the token or its format could not be read.
        return (null, false);
    }

    /// <summary>
    /// Returns true on the first JWT that verifies, is unexpired, passes the test-key limit and
    /// lists _hostname by name or by hash. An empty list, or one whose tokens all fail these
    /// checks, returns false.
    /// </summary>
    private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
    {
        // The hash is computed once and compared against each token's Hashes list, so a token can
        // list hostnames without naming them.
        var controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);
        Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. " +
            $"Hostname: {_hostname}, Hash: {controllerHostnameHash}");
        foreach (var jwt in verifiedDnsNamesJwts)
        {
            // Tokens that fail verification or parsing are skipped rather than ending the whole
            // check.
            var (verifiedDnsNamesJwt, isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
            if (verifiedDnsNamesJwt is null)
            {
                continue;
            }
            Log.Debug($"Successfully verified Verified DNS Names JWT. " +
                $"Expiration: {verifiedDnsNamesJwt.Expiration}, " +
                $"Names: {verifiedDnsNamesJwt.Names.ToArrayString()}, " +
                $"Hashes: {verifiedDnsNamesJwt.Hashes.ToArrayString()}");

            // Compared against UTC, so Expiration must be a UTC value for this check to be
            // correct.
            if (verifiedDnsNamesJwt.Expiration < DateTime.UtcNow)
            {
                Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                continue;
            }

            // A token verified by the second key is accepted only if it expires within 7 days. For
            // example, 10 days left gives TotalDays 10 > 7 and the token is skipped, while 5 days
            // left passes this check.
            if (isTestKey &&
                (verifiedDnsNamesJwt.Expiration - DateTime.UtcNow).TotalDays > 7)
            {
                Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. " +
                    "Ignoring it.");
                continue;
            }

            if (verifiedDnsNamesJwt.Names.Contains(_hostname))
            {
                return true;
            }

            if (verifiedDnsNamesJwt.Hashes.Contains(controllerHostnameHash))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by every call that returns AuthenticationResponseContract through POST. When the
    /// reply carries device script checksums, they are kept only if the verified DNS names JWTs
    /// include this controller's hostname. Otherwise the checksums are replaced by an empty list
    /// and every on-demand claim whose Command is "runScript" is removed. When no checksums arrive,
    /// on-demand claims pass through as received.
    /// </summary>
    private AuthenticationData RequestAuthenticationResponse<TContract>(
        TContract authenticationContract,
        AuthorizationHeader? authorizationHeader,
        string location,
        int extraTimeout = 0)
    {
        var response = Request<AuthenticationResponseContract, TContract>(
            $"POST:{location}",
            authenticationContract,
            authorizationHeader,
            extraTimeout);

        // The claims token is parsed before any script filtering, so a parse failure surfaces even
        // if the reply carries no scripts.
        var claimsToken = response.ClaimsToken.ParseClaimsToken();
        var onDemandClaims = response.OnDemandClaims;
        var deviceScriptChecksums = response.DeviceScriptChecksums;
        if (deviceScriptChecksums.Count > 0)
        {
            if (response.VerifiedDnsNamesJwts.Count == 0)
            {
                Log.Warn("Received Device Claim Scripts but no Verified DNS Names. " +
                    "Scripts will be ignored.");
                // Filtering builds a new list, so the response object's own list is left as
                // received.
                onDemandClaims = onDemandClaims
                    .Where(claim => claim.Command != "runScript")
                    .ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            }
            else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
            {
                Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. " +
                    "Scripts will be ignored.");
                onDemandClaims = onDemandClaims
                    .Where(claim => claim.Command != "runScript")
                    .ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            }
        }

        return new AuthenticationData(
               claimsToken,
               onDemandClaims,
               deviceScriptChecksums,
               response.OnBoardingCookie,
               response.DnsServers,
               response.DnsSearchDomains,
               response.BlockLocalDnsRequests,
               response.EnforceWindowsNetworkProfileAsDomain,
               response.PasswordWarning,
               response.InactivityTimeoutMinutes,
               response.NetworkInactivityTimeoutEnabled
        );
    }

    /// <summary>
    /// Picks POST or GET based on _oldController. On the POST route, the password and provider id
    /// go in the body. The GET route sends only the provider id in the query string and never sends
    /// the password.
    /// </summary>
    public IOtpSeed InitializeOtpSeed(
        ClaimsToken claimsToken,
        Guid providerId,
        string password)
    {
        if (_oldController)
        {
            return OldInitializeOtpSeed(claimsToken, providerId);
        }

        Log.Trace("[InitializeOtpSeed]");
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        try
        {
            return Request<OtpInitializationResponseContract, object>(
                $"POST:{UriInitializeOtpSeedPost}",
                new OtpInitializeRequestContract
                {
                    UserPassword = password,
                    ProviderId = providerId.ToString()
                },
                authorizationHeader).ToSeed();
        }
        catch (HttpNotAllowedException)
        {
            // Remembered so later seed requests skip the POST attempt that is known to fail.
            _oldController = true;
            Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
            return OldInitializeOtpSeed(claimsToken, providerId);
        }
    }

    private IOtpSeed OldInitializeOtpSeed(
        ClaimsToken claimsToken,
        Guid providerId)
    {
        Log.Trace("[InitializeOtpSeed]");
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        var response = Request<OtpInitializationResponseContract, object>(
            $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}",
            null,
            authorizationHeader);
        return response.ToSeed();
    }

    /// <summary>
    /// The onboarding cookie is copied into the contract, and a header is attached only when a
    /// claims token exists. This lets a first login go out without authorization.
    /// </summary>
    public AuthenticationData GetClaimsToken(
        IdentityProvider provider,
        DeviceInfo deviceInfo,
        ClaimsToken? claimsToken,
        string? onBoardingCookie)
    {
        Log.Debug($"Credentials '{provider}'");
        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        authenticationContract.OnBoardingCookie = onBoardingCookie;

        AuthorizationHeader? header = null;
        if (claimsToken != null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }

        return RequestAuthenticationResponse(authenticationContract, header, UriAuthentication);
    }

    /// <summary>
    /// Uses GET with no body. Only the claims token of the reply is parsed; its other fields,
    /// including any script data, are not read.
    /// </summary>
    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        Log.Debug("Refreshing ClaimsToken");
        var header = CreateAuthorizationHeader(claimsToken);
        var response = Request<AuthenticationResponseContract, AuthTokenContract>(
            $"GET:{UriAuthenticationRefresh}", null, header);
        return response.ClaimsToken.ParseClaimsToken();
    }

    /// <summary>
    /// Sends both tokens in the header. The fetcher receives the value 5 as extraTimeout, on top of
    /// its usual timeout.
    /// </summary>
    public AuthorizationData Authorize(
        ClaimsToken claimsToken,
        DeviceClaimsToken deviceClaimsToken)
    {
        var extraTimeout = 5;
        try
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
            var response = Request<AuthorizationResponseContract, AuthTokenContract>(
                $"GET:{UriAuthorization}",
                null,
                authorizationHeader,
                extraTimeout);
            return response.ParseAuthorizationData();
        }
        catch (ArgumentNullException)
        {
            Log.Error($"System.Text.Json claims there is a null key. {deviceClaimsToken}");
            throw;
        }
    }

    /// <summary>
    /// Sends no authorization header; the provider's authentication contract in the POST body is
    /// the only input.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed(
        IdentityProvider provider,
        DeviceInfo deviceInfo)
    {
        Log.Trace("[InitializeOnBoardingOtpSeed]");
        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        var response = Request<OtpInitializationResponseContract, LoginContract>(
                $"POST:{UriInitializeOnBoardingOtpSeed}",
                authenticationContract,
                null);
        return response.ToSeed();
    }

    /// <summary>
    /// The OTP and the onboarding state value ride inside the login contract. The reply goes
    /// through the shared script-filtering step like a normal login.
    /// </summary>
    public AuthenticationData OnBoardWithOtp(
        IdentityProvider provider,
        ClaimsToken? claimsToken,
        DeviceInfo deviceInfo,
        string otp,
        string onBoardingRadiusState,
        int extraTimeout)
    {
        Log.Trace("[OnBoardWithOtp]");
        LoginContract request = provider.CreateAuthenticationContract(deviceInfo);
        request.Otp = new OnBoardingOtp
        {
            Otp = otp,
            State = onBoardingRadiusState
        };
        AuthorizationHeader? header = null;
        if (claimsToken != null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }

        return RequestAuthenticationResponse(request, header, UriOnBoardingOtpAuthentication, extraTimeout);
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken? claimsToken,
        OtpRequestInformation info)
    {
        Log.Debug($"'{info}'");
        // claimsToken is dereferenced inside CreateAuthorizationHeader.
        var header = CreateAuthorizationHeader(claimsToken);
        OtpContract otpContract;
        // A non-empty State selects the RADIUS contract, which carries that state; an empty or
        // null State sends the plain OTP contract.
        if (!string.IsNullOrEmpty(info.State))
        {
            otpContract = new RadiusOtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId,
                State = info.State
            };

        }
        else
        {
            otpContract = new OtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId
            };
        }

        // The timeout from the request info is passed as extraTimeout. Only the claims token of
        // the filtered reply is returned to the caller.
        var authenticationResponse =
            RequestAuthenticationResponse(otpContract, header, UriOtpAuthentication, info.Timeout);
        return authenticationResponse.ClaimsToken;
    }

    public ClaimsToken GetEnterPasswordClaimsToken(
        ClaimsToken claimsToken,
        EnterPasswordInfo info)
    {
        Log.Debug($"'{info}'");
        var header = CreateAuthorizationHeader(claimsToken);
        // Carries every credential form the info holds, whichever are set. Guid.Empty as
        // ProviderId is sent as null rather than as an all-zero id.
        var request = new EnterPasswordContract
        {
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            SamlResponse = info.SamlToken,
            IdToken = info.IdToken,
            SignedData = info.SignedData,
            Password = info.Password,
            ProviderId = info.RemedyProperties.ProviderId != Guid.Empty 
                ? info.RemedyProperties.ProviderId.ToString()
                : null
        };

        var authenticationResponse = RequestAuthenticationResponse(request, header, UriEnterPassword);
        return authenticationResponse.ClaimsToken;
    }

    /// <summary>
    /// Posts the public key with the claims-token header and returns the certificate string from
    /// the reply.
    /// </summary>
    public string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
    {
        var header = CreateAuthorizationHeader(claimsToken);
        var contract = new PublicKeyContract { PublicKey = publicKey };
        var certificateResponse = Request<CertificateContract, PublicKeyContract>(
            $"POST:{UriSignCertificate}",
            contract,
            header);
        return certificateResponse?.Certificate;
    }

    /// <summary>
    /// Sends no authorization header, so it can run before any login.
    /// </summary>
    public string? GetCaCertificate()
    {
        Log.Debug("Retrieve CaCertificate");
        var certificateResponse = Request<CertificateContract, object>(
            $"GET:{UriCaCertificate}",
            null);
        return certificateResponse?.Certificate;
    }

    public string? GetNextCaCertificate(ClaimsToken claimsToken)
    {
        Log.Debug("Retrieve next CaCertificate");
        var header = CreateAuthorizationHeader(claimsToken);
        var certificateResponse = Request<CertificateContract, object>(
            $"GET:{UriNextCaCertificate}",
            null,
            header);
        return certificateResponse?.Certificate;
    }

    /// <summary>
    /// The name is escaped as a single path segment. Only a not-found reply maps to null; any other
    /// failure propagates.
    /// </summary>
    public ProviderNameObject? GetProviderByName(string name)
    {
        try
        {
            return Request<ProviderNameObject, object>(
            $"GET:{UriProviderNames}{Uri.EscapeDataString(name)}",
            null);
        }
        catch (HttpNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike lookup by name, an IOException from the transport also yields null here, so callers
    /// cannot tell a network error from an unknown id.
    /// </summary>
    public ProviderNameObject? GetProviderById(Guid id)
    {
        try
        {
            return Request<ProviderNameObject, object>(
            $"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}",
            null);
        }
        catch (Exception exception) when (exception is HttpNotFoundException or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each name is URL-encoded and repeated as a name parameter. For example, ["a b", "c"] gives
    /// "?name=a+b&amp;name=c", and an empty sequence gives "?name=".
    /// </summary>
    public List<DeviceScriptFileContract>? DownloadScripts(
       ClaimsToken claimsToken,
       IEnumerable<string> scriptsToDownload)
    {
        Log.Debug("Downloading scripts");
        var header = CreateAuthorizationHeader(claimsToken);
        var response = Request<DeviceScriptFilesContract, object>(
            $"GET:{UriDeviceScriptsDownload}?name={string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode))}",
            null,
            header);
        return response.Data;
    }

    /// <summary>
    /// Goes straight to the fetcher's upload instead of Request, so a not-acceptable reply here is
    /// not converted into the API-version exception.
    /// </summary>
    public async Task UploadLogsAsync(
      ClaimsToken claimsToken,
      string filePath,
      string id,
      string controllerHostname)
    {
        Log.Debug("Uploading logs");
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        var uri = string.Format(UriUploadLogs, id, controllerHostname);
        await _fetcher.UploadAsync(uri, filePath, authorizationHeader).ConfigureAwait(false);
    }

    /// <summary>
    /// The reply body is discarded; only an exception from Request signals failure.
    /// </summary>
    public void Logout(ClaimsToken claimsToken)
    {
        var header = CreateAuthorizationHeader(claimsToken);
        Request<object, object>($"POST:{UriLogout}", null, header);
    }
}
