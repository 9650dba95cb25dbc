// Stand-in for the product's controller and its identity providers: setup, in-memory state and HTTP routes.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Controller;

public sealed class ControllerStandIn
{
    const string IsoFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    readonly ControllerConfig _config;
    readonly string _configDir;
    readonly string _dataDir;
    readonly Pki _pki;
    readonly Jwt _jwt;
    readonly OtpStore _otp = new();
    readonly ConcurrentDictionary<(UserConfig User, string DeviceId), string> _onBoardingCookies = new();
    readonly ConcurrentDictionary<string, (UserConfig User, string? RedirectUri)> _oidcCodes = new();
    readonly ConcurrentDictionary<string, UserConfig> _oidcRefreshTokens = new();

    public WebApplication App { get; }
    public string CaCertificatePem { get; }
    public string CaFingerprint { get; }
    public string ProfileUrl { get; }

    /// <summary>
    /// The users that logged out, in their order.
    /// </summary>
    public ConcurrentQueue<string> LoggedOut { get; } = new();

    public static ControllerStandIn Create(string[] args) => new(args);

    ControllerStandIn(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var port = int.Parse(Arg("--port") ?? "8443", CultureInfo.InvariantCulture);
        var configPath = Path.GetFullPath(Arg("--config") ?? Path.Combine(AppContext.BaseDirectory, "controller.json"));
        _configDir = Path.GetDirectoryName(configPath)!;
        _dataDir = Directory.CreateDirectory(Arg("--data") ?? "controller-data").FullName;
        _config = JsonSerializer.Deserialize<ControllerConfig>(File.ReadAllText(configPath), JsonSerializerOptions.Web)!;
        _pki = new Pki(_dataDir);
        _jwt = new Jwt(_pki.SigningKey);
        var certificates = Directory.CreateDirectory(Path.Combine(_dataDir, "certificates")).FullName;
        foreach (var user in _config.Users.Where(u => Provider(u.IdentityProvider)?.Type == "Certificate"))
        {
            var file = Path.Combine(certificates, user.Username + ".p12");
            if (!File.Exists(file)) File.WriteAllBytes(file, _pki.IssuePkcs12(user.Username, user.Password));
        }

        CaCertificatePem = _pki.Ca.ExportCertificatePem();
        CaFingerprint = Convert.ToHexStringLower(SHA256.HashData(_pki.Ca.RawData));
        var profileName = Uri.EscapeDataString(_config.ProfileName ?? "Local controller");
        ProfileUrl = $"https://127.0.0.1:{port}/#ca={CaFingerprint}&idp={_config.IdentityProviders[0].Name}&name={profileName}";

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(_pki.ServerCertificate)));
        App = builder.Build();
        MapRoutes(App);
    }

    void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (int.TryParse(context.Request.Headers["Api-Version"], out var version) && version < _config.MinApiVersion)
            {
                await Results.Json(new
                {
                    message = $"API version {version} is no longer supported",
                    minimumVersion = _config.MinApiVersion,
                    maximumVersion = Math.Max(_config.MinApiVersion, 1),
                }, statusCode: 406).ExecuteAsync(context);
                return;
            }
            await next(context);
        });

        app.MapPost("/authentication/", (LoginContract login) =>
        {
            if (CheckLogin(login, out var user) is { } error) return error;
            if (user.OnBoardingOtp is not null
                && (login.OnBoardingCookie is null
                    || _onBoardingCookies.GetValueOrDefault((user, login.DeviceId ?? "")) != login.OnBoardingCookie))
                return Results.Json(new
                {
                    message = "On-boarding required", otpRequired = true,
                    otpMessage = "Enter the code from your authenticator app", username = user.Username,
                }, statusCode: 412);
            return Authenticated(user, ClaimsToken(user, null));
        });

        app.MapGet("/authentication/refresh-token", (HttpContext context) =>
            Bearer(context) is { } s ? Authenticated(s.User, ClaimsToken(s.User, Claims(s))) : BadClaimsToken());

        app.MapPost("/authentication/otp/initialize/", (HttpContext context, OtpInitializeRequest request) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            return OtpProvider(request.ProviderId) is { } provider ? OtpInitialization(s.User, provider.Kind) : Fail(404, "Unknown OTP provider");
        });

        app.MapPost("/authentication/otp/", (HttpContext context, OtpRequest request) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            if (OtpProvider(request.ProviderId) is not { } provider) return Fail(404, "Unknown OTP provider");
            return _otp.Check(s.User, provider.Kind, request.Otp, request.State)
                ? Authenticated(s.User, ClaimsToken(s.User, Claims(s), request.ClaimSuffix))
                : BadOtp();
        });

        app.MapPost("/authentication/on-boarding/otp/initialize/", (LoginContract login) =>
            CheckLogin(login, out var user) ?? OtpInitialization(user, user.OnBoardingOtp));

        app.MapPost("/authentication/on-boarding/otp/", (LoginContract login) =>
        {
            if (CheckLogin(login, out var user) is { } error) return error;
            if (!_otp.Check(user, user.OnBoardingOtp, login.Otp?.Otp, login.Otp?.State)) return BadOtp();
            var cookie = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            _onBoardingCookies[(user, login.DeviceId ?? "")] = cookie;
            return Authenticated(user, ClaimsToken(user, null), cookie);
        });

        // The SAMLResponse here is a JWT signed with this controller's own key and sent back in
        // the query string to the RelayState address, unlike SAML, where the response is a signed
        // XML document sent to the service provider's assertion consumer address and RelayState is
        // returned unchanged.
        app.MapGet("/saml/{name}/login", (HttpRequest request, string name) =>
            SignInPage(request, name, "Saml", request.Query["RelayState"], user => new()
            {
                ["SAMLResponse"] = _jwt.Sign(new { sub = user.Username, identityProvider = name, expires = Expires(5) }),
            }));

        // Only client_id is checked: any redirect_uri is accepted and response_type and scope are
        // ignored, unlike OIDC, which requires a redirect_uri registered for the client, a
        // response_type and a scope that contains openid.
        app.MapGet("/oidc/{name}/authorize", (HttpRequest request, string name) =>
            request.Query["client_id"] != Provider(name)?.Id.ToString() ? Fail(400, "Unknown client") :
            SignInPage(request, name, "Oidc", request.Query["redirect_uri"], user =>
            {
                var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
                _oidcCodes[code] = (user, request.Query["redirect_uri"]);
                return new() { ["code"] = code, ["state"] = request.Query["state"] };
            }));

        app.MapPost("/oidc/{name}/token", async (HttpRequest request, string name) =>
        {
            var form = await request.ReadFormAsync();
            var user = form["client_id"] != Provider(name)?.Id.ToString() ? null : (string?)form["grant_type"] switch
            {
                "authorization_code" => _oidcCodes.TryRemove(form["code"].ToString(), out var grant) && grant.RedirectUri == form["redirect_uri"] ? grant.User : null,
                "refresh_token" => _oidcRefreshTokens.TryRemove(form["refresh_token"].ToString(), out var owner) ? owner : null,
                _ => null,
            };
            // Every failure here, a wrong client_id included, gives invalid_grant, whereas OAuth
            // answers an unknown client with invalid_client.
            if (user is null || user.IdentityProvider != name) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var refreshToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            _oidcRefreshTokens[refreshToken] = user;
            // The ID token has an ISO expires string but no iss, aud, iat or numeric exp claim,
            // all of which an OIDC ID token must carry.
            var idToken = _jwt.Sign(new { sub = user.Username, preferred_username = user.Username, identityProvider = name, expires = Expires(5) });
            // No access_token or expires_in is returned, while an OAuth token answer must include
            // access_token.
            return Results.Json(new { id_token = idToken, refresh_token = refreshToken, token_type = "Bearer" });
        });

        app.MapGet("/client-update", () => _config.ClientUpdate is { } file
            ? Results.Json(new { name = Path.GetFileName(file), content = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_configDir, file))) })
            : Fail(404, "No client update"));

        app.MapGet("/authorization/", (HttpContext context) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            if (s.UntrustedClaimsToken is { Length: > 0 } device)
                app.Logger.LogInformation("Device claims of {User}: {Claims}", s.User.Username, Jwt.Decode(device)?.ToJsonString());
            return Results.Json(new
            {
                tokens = EntitlementTokens(s),
                claimsToken = (string?)null,
                messageOfTheDay = _config.MessageOfTheDay,
                clientSettings = _config.ClientSettings,
                profileSettings = _config.ProfileSettings,
                helpUrl = _config.HelpUrl,
                proxyAutoConfigUrl = (string?)null,
                proxyAutoConfigPersist = false,
                trustedNetworkCheckDnsSuffix = _config.TrustedNetworkCheckDnsSuffix,
                ringfenceRules = Array.Empty<object>(),
                clientUpdateUrl = _config.ClientUpdate is null ? null : $"{context.Request.Scheme}://{context.Request.Host}/client-update",
                forceClientUpdate = false,
            });
        });

        app.MapPost("/authentication/enter-password", (HttpContext context, EnterPasswordRequest request) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            // A reason remedy names no provider; any reason given adds its claim. Otherwise the named
            // provider checks the session user's proof as at sign-in: password, SAML response, ID
            // token or the signature of its challenge.
            return (request.ProviderId is null ? !string.IsNullOrWhiteSpace(request.Password)
                    : CheckLogin(new LoginContract(ProviderById(request.ProviderId)?.Name, null, null, s.User.Username, request.Password, request.SamlResponse,
                        request.IdToken, request.SignedData, null, null), out var user) is null && user.Username == s.User.Username)
                ? Authenticated(s.User, ClaimsToken(s.User, Claims(s), request.ClaimSuffix))
                : Fail(401, "Invalid password", "Password");
        });

        app.MapPost("/certificate-authority/csr/client/", (HttpContext context, CsrRequest request) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            using var key = RSA.Create();
            try { key.ImportFromPem(request.PublicKey); }
            catch (Exception e) when (e is ArgumentException or CryptographicException) { return Fail(400, "Invalid public key"); }
            return Results.Json(new { certificate = _pki.IssueClientCertificate(key, s.User.Username, _config.VpnCertificateDays) });
        });

        app.MapGet("/certificate-authority/ca/", () => Results.Json(new { certificate = CaCertificatePem }));

        app.MapGet("/certificate-authority/ca/next", (HttpContext context) =>
        {
            if (Bearer(context) is null) return BadClaimsToken();
            var path = _config.NextCaCertificate is { } file ? Path.Combine(_configDir, file) : null;
            return path is not null && File.Exists(path) ? Results.Json(new { certificate = File.ReadAllText(path) }) : Fail(404, "No next CA");
        });

        app.MapGet("/identity-providers/{name}", (HttpRequest request, string name) =>
            ProviderDetails(request, Provider(name)));

        app.MapGet("/identity-providers/by-id/{id}", (HttpRequest request, string id) =>
            ProviderDetails(request, ProviderById(id)));

        app.MapGet("/device-scripts/download", (HttpContext context, string[] name) => Bearer(context) is null
            ? BadClaimsToken()
            : Results.Json(new
            {
                data = _config.DeviceScripts.Where(d => name.Contains(d.Name))
                    .Select(d => new { d.Name, content = Convert.ToBase64String(ScriptBytes(d)) }),
            }));

        app.MapPost("/logs/{id}", async (HttpContext context, string id, string? hostname) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            var directory = Directory.CreateDirectory(Path.Combine(_dataDir, "logs"));
            await using (var file = File.Create(Path.Combine(directory.FullName, Path.GetFileName(id) + ".zip")))
                await context.Request.Body.CopyToAsync(file);
            app.Logger.LogInformation("Logs {Id} received from {Hostname} ({User})", id, hostname, s.User.Username);
            return Results.Json(new { });
        });

        app.MapPost("/authentication/logout/", (HttpContext context) =>
        {
            if (Bearer(context) is not { } s) return BadClaimsToken();
            app.Logger.LogInformation("{User} logged out", s.User.Username);
            LoggedOut.Enqueue(s.User.Username);
            return Results.Json(new { });
        });
    }

    IdentityProviderConfig? Provider(string? name) => _config.IdentityProviders.FirstOrDefault(p => p.Name == name);

    IdentityProviderConfig? ProviderById(string? id) => _config.IdentityProviders.FirstOrDefault(p => Guid.TryParse(id, out var guid) && p.Id == guid);

    IResult? CheckLogin(LoginContract login, out UserConfig user)
    {
        user = null!;
        var provider = Provider(login.ProviderName);
        if (provider is null) return Fail(400, "Unknown identity provider");
        // The user the sign-in proves: password, SAML response, ID token or the signature of our challenge.
        var username = provider.Type switch
        {
            "Credentials" => _config.Users.Any(u => u.IdentityProvider == provider.Name && u.Username == login.Username && u.Password == login.Password)
                ? login.Username : null,
            "Saml" => TokenUser(login.SamlResponse, provider.Name),
            "Oidc" => TokenUser(login.IdToken, provider.Name),
            "Certificate" => login.SignedData is { } signed && _jwt.Verify(signed.Data) is not null
                ? _pki.Signer(signed.Certificate, Encoding.UTF8.GetBytes(signed.Data), signed.Signature) : null,
            _ => null,
        };
        var match = _config.Users.FirstOrDefault(u => u.IdentityProvider == provider.Name && u.Username == username);
        if (match is null) return Fail(401, "Invalid user name or password", "Login");
        user = match;
        return null;
    }

    string? TokenUser(string? token, string provider) =>
        _jwt.Verify(token) is { } claims && (string?)claims["identityProvider"] == provider ? (string?)claims["sub"] : null;

    IResult ProviderDetails(HttpRequest request, IdentityProviderConfig? p)
    {
        if (p is null) return Fail(404, "Unknown identity provider");
        var root = $"{request.Scheme}://{request.Host}/{p.Type.ToLowerInvariant()}/{Uri.EscapeDataString(p.Name)}";
        return Results.Json(new
        {
            p.Id, p.Name, p.Type,
            loginUrl = p.Type == "Saml" ? root + "/login" : null,
            authorizationEndpoint = p.Type == "Oidc" ? root + "/authorize" : null,
            tokenEndpoint = p.Type == "Oidc" ? root + "/token" : null,
            clientId = p.Type == "Oidc" ? p.Id.ToString() : null,
            challenge = p.Type == "Certificate"
                ? _jwt.Sign(new { nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), expires = Expires(5) }) : null,
        });
    }

    /// <summary>
    /// The sign-in page of an external provider: a form (GET, so curl can fill it in with query
    /// parameters); the right user name and password send the browser to returnUrl with the answer.
    /// </summary>
    IResult SignInPage(HttpRequest request, string name, string type, string? returnUrl, Func<UserConfig, Dictionary<string, string?>> answer)
    {
        if (Provider(name)?.Type != type || string.IsNullOrEmpty(returnUrl)) return Fail(400, "Unknown identity provider or no address to return to");
        var query = request.Query;
        var user = _config.Users.FirstOrDefault(u =>
            u.IdentityProvider == name && u.Username == (string?)query["username"] && u.Password == (string?)query["password"]);
        if (user is not null) return Results.Redirect(QueryHelpers.AddQueryString(returnUrl, answer(user)));
        var hidden = string.Concat(query.Where(q => q.Key is not ("username" or "password")).Select(q =>
            $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(q.Key)}\" value=\"{WebUtility.HtmlEncode(q.Value)}\">"));
        return Results.Content(
            $"<!DOCTYPE html><title>Sign in</title><form>{hidden}<input name=\"username\" placeholder=\"User name\"> " +
            "<input name=\"password\" type=\"password\" placeholder=\"Password\"> <button>Sign in</button></form>",
            "text/html", statusCode: query.ContainsKey("username") ? 401 : 200);
    }

    static string Expires(double minutes) => DateTime.UtcNow.AddMinutes(minutes).ToString(IsoFormat, CultureInfo.InvariantCulture);

    Session? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var bearer = JsonSerializer.Deserialize<BearerContract>(Convert.FromBase64String(header[7..].Trim()), JsonSerializerOptions.Web);
            if (_jwt.Verify(bearer?.ClaimsToken) is not { } token) return null;
            var user = _config.Users.FirstOrDefault(u =>
                u.IdentityProvider == (string?)token["identityProvider"] && u.Username == (string?)token["username"]);
            return user is null ? null : new Session(token, user, bearer!.UntrustedClaimsToken);
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    string ClaimsToken(UserConfig user, JsonObject? claims, string? claimSuffix = null)
    {
        claims ??= new JsonObject
        {
            ["username"] = user.Username,
            ["identityProvider"] = user.IdentityProvider,
            ["groups"] = JsonSerializer.SerializeToNode(user.Groups ?? []),
        };
        if (claimSuffix is not null) claims[claimSuffix] = true;
        return _jwt.Sign(new JsonObject
        {
            ["tokenId"] = Guid.NewGuid(),
            ["username"] = user.Username,
            ["distinguishedName"] = $"CN={user.Username},OU={user.IdentityProvider}",
            ["identityProvider"] = user.IdentityProvider,
            ["expires"] = Expires(_config.ClaimsTokenMinutes),
            ["claims"] = claims,
        });
    }

    static JsonObject? Claims(Session s) => s.Token["claims"]?.DeepClone() as JsonObject;

    List<string> EntitlementTokens(Session s)
    {
        var tokens = new List<string>();
        foreach (var site in _config.Sites)
        {
            var entitlements = site.Entitlements.Where(e => e.Users is null || e.Users.Contains(s.User.Username)).ToList();
            if (entitlements.Count == 0) continue;
            tokens.Add(_jwt.Sign(new
            {
                siteInfo = new
                {
                    site.Id, site.Name, site.Description, site.Gateways,
                    connectionBrokers = Array.Empty<object>(), site.Routes, excludedRoutes = Array.Empty<string>(),
                    entitlementBasedRouting = false, spaKey = (string?)null, spaKeyName = (string?)null,
                },
                tokenInfo = new
                {
                    tokenId = Guid.NewGuid(),
                    allocatedIpv4 = site.Ipv4Prefix + (10 + _config.Users.IndexOf(s.User)),
                    allocatedIpv6 = (string?)null,
                    expires = (string?)s.Token["expires"],
                    claimsTokenId = (string?)s.Token["tokenId"],
                    username = s.User.Username,
                },
                siteEntitlements = new
                {
                    siteName = site.Name,
                    entitlements = entitlements.Select(e => new { e.Name, e.PolicyNames, e.Actions, conditions = e.Conditions ?? [], appShortcuts = e.AppShortcuts ?? [] }),
                },
            }));
        }
        return tokens;
    }

    IResult Authenticated(UserConfig user, string claimsToken, string? onBoardingCookie = null) => Results.Json(new
    {
        claimsToken,
        onDemandClaims = _config.OnDemandClaims,
        deviceScriptChecksums = _config.DeviceScripts.Select(d => new { d.Name, sha256 = Convert.ToHexStringLower(SHA256.HashData(ScriptBytes(d))) }),
        verifiedDnsNamesJwts = Array.Empty<string>(),
        onBoardingCookie,
        dnsServers = Array.Empty<string>(),
        dnsSearchDomains = Array.Empty<string>(),
        blockLocalDnsRequests = false,
        enforceWindowsNetworkProfileAsDomain = false,
        passwordWarning = user.PasswordExpiresInDays is { } days && days <= 14
            ? new { message = "Your password expires soon", expires = Expires(days * 24 * 60) }
            : null,
        inactivityTimeoutMinutes = _config.InactivityTimeoutMinutes,
        networkInactivityTimeoutEnabled = _config.NetworkInactivityTimeoutEnabled,
    });

    IResult OtpInitialization(UserConfig user, string? kind) =>
        _otp.Initialize(user, kind) is { } body ? Results.Json(body) : Fail(400, "No one-time password kind for this user");

    OtpProviderConfig? OtpProvider(Guid id) => _config.OtpProviders.FirstOrDefault(p => p.Id == id);

    byte[] ScriptBytes(DeviceScriptConfig script) => File.ReadAllBytes(Path.Combine(_configDir, script.Path));

    static IResult Fail(int status, string message, string? failureType = null) =>
        Results.Json(failureType is null ? new { message } : (object)new { message, failureType }, statusCode: status);

    static IResult BadClaimsToken() => Fail(401, "Missing, invalid or expired claims token", "ClaimsToken");

    static IResult BadOtp() => Fail(401, "Invalid one-time password", "Otp");

    sealed record Session(JsonObject Token, UserConfig User, string? UntrustedClaimsToken);
}

sealed record BearerContract(string? ClaimsToken, string? UntrustedClaimsToken);

sealed record OtpAnswer(string? Otp, string? State);

sealed record SignedDataContract(string Certificate, string Data, string Signature);

sealed record LoginContract(
    string? ProviderName, string? DeviceId, string? Hostname, string? Username, string? Password,
    string? SamlResponse, string? IdToken, SignedDataContract? SignedData, string? OnBoardingCookie, OtpAnswer? Otp);

sealed record OtpInitializeRequest(string? UserPassword, Guid ProviderId);

sealed record OtpRequest(string ClaimSuffix, string? Otp, Guid ProviderId, string? State);

sealed record EnterPasswordRequest(
    string ClaimSuffix, string? Password, string? ProviderId, string? SamlResponse, string? IdToken, SignedDataContract? SignedData);

sealed record CsrRequest(string? PublicKey);
