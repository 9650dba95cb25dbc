// Stand-in for the privileged VPN driver and the gateways behind it: listener, driver link and deploy checks.
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StreamJsonRpc;

namespace Vpnd;

public sealed class VpnDriverStandIn : IDisposable
{
    // The client's VpnErrorCode values (src/Vpn/VpnErrorCode.cs).
    internal const int ConnectionRefused = 2, BadClientCertificate = 13;

    readonly TcpListener _listener;
    readonly X509Certificate2 _ca;
    readonly RSA _tokenKey = RSA.Create();
    readonly List<DriverLink> _links = [];

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static VpnDriverStandIn Start(string[] args) => new(args);

    VpnDriverStandIn(string[] args)
    {
        string Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length
            ? args[i + 1] : throw new ArgumentException($"{name} is required");
        _ca = X509Certificate2.CreateFromPem(File.ReadAllText(Arg("--controller-ca")));
        _tokenKey.ImportFromPem(File.ReadAllText(Arg("--token-key")));
        _listener = new TcpListener(IPAddress.Loopback, int.Parse(Arg("--port"), CultureInfo.InvariantCulture));
        _listener.Start();
        _ = AcceptAsync();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            lock (_links) _links.Add(new DriverLink(this, client.GetStream()));
        }
    }

    internal void Remove(DriverLink link) { lock (_links) _links.Remove(link); }

    /// <summary>Stops listening and drops every client.</summary>
    public void Dispose()
    {
        _listener.Stop();
        List<DriverLink> links;
        lock (_links) links = _links.ToList();
        links.ForEach(link => link.Dispose());
    }

    internal static SystemTextJsonFormatter Formatter() => new() { JsonSerializerOptions = new(JsonSerializerDefaults.Web) };

    internal static void Log(string message) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} vpnd: {message}");

    /// <summary>Why the client certificate (base64 PKCS#12 with its key) is not one the controller CA issued for client authentication, or null.</summary>
    internal string? CheckClientCertificate(string? pkcs12)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pkcs12 ?? ""), null);
            using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
            chain.ChainPolicy.CustomTrustStore.Add(_ca);
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.2"));
            if (!certificate.HasPrivateKey) return "no private key";
            return chain.Build(certificate) ? null : string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return e.Message; }
    }

    /// <summary>The payload of a JWT the controller signed (RS256), or null.</summary>
    internal JsonObject? Verify(string? jwt)
    {
        if (jwt?.Split('.') is not [var header, var payload, var signature]) return null;
        try
        {
            return _tokenKey.VerifyData(Encoding.ASCII.GetBytes(header + "." + payload), Base64Url.DecodeFromChars(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? Payload(jwt) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>The payload of any JWT, signed or not, or null.</summary>
    internal static JsonObject? Payload(string jwt)
    {
        try { return jwt.Split('.') is [_, var payload, _] ? JsonNode.Parse(Base64Url.DecodeFromChars(payload)) as JsonObject : null; }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    internal static bool Expired(JsonNode? expires) =>
        !DateTimeOffset.TryParse((string?)expires, CultureInfo.InvariantCulture, out var time) || time <= DateTimeOffset.UtcNow;
}

/// <summary>One client's connection: its deployed sites and their gateways' control channels.</summary>
sealed class DriverLink : IDisposable
{
    readonly VpnDriverStandIn _driver;
    readonly JsonRpc _rpc;
    readonly Dictionary<string, DeployedSite> _sites = [];
    DateTime _lastTraffic = DateTime.UtcNow;
    string _lastId = "";

    public DriverLink(VpnDriverStandIn driver, Stream stream)
    {
        _driver = driver;
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, VpnDriverStandIn.Formatter()), this);
        _rpc.Disconnected += (_, _) => Dispose();
        _rpc.StartListening();
        _ = ReportIdleAsync();
        VpnDriverStandIn.Log("client connected");
    }

    internal VpnDriverStandIn Driver => _driver;

    [JsonRpcMethod("hello")]
    public void Hello() => VpnDriverStandIn.Log("hello");

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string level)
    {
        VpnDriverStandIn.Log($"log level {level}");
        return 0;
    }

    [JsonRpcMethod("log-extra-info")]
    public void LogExtraInfo()
    {
        lock (_sites) foreach (var site in _sites.Values) VpnDriverStandIn.Log($"{site.Name}: {JsonSerializer.Serialize(site.Status())}");
    }

    [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
    public void Deploy(DeployContract config)
    {
        if (_driver.CheckClientCertificate(config.ClientCertificate) is { } error)
        {
            VpnDriverStandIn.Log($"deploy rejected: client certificate {error}");
            throw new LocalRpcException($"Bad client certificate: {error}") { ErrorCode = VpnDriverStandIn.BadClientCertificate };
        }
        lock (_sites)
        {
            foreach (var name in _sites.Keys.Except(config.Sites.Select(site => site.Name)).ToList()) Remove(name);
            foreach (var site in config.Sites)
            {
                var token = _driver.Verify(site.EntitlementToken);
                var accepted = token is not null && (string?)token["siteInfo"]?["name"] == site.Name
                    && (string?)token["tokenInfo"]?["allocatedIpv4"] == site.AllocatedIpv4
                    && !VpnDriverStandIn.Expired(token["tokenInfo"]?["expires"]);
                var deployed = _sites.TryGetValue(site.Name, out var existing) ? existing : _sites[site.Name] = new DeployedSite(site.Name);
                deployed.Ip = site.AllocatedIpv4;
                deployed.Token = accepted ? token : null;
                if (!accepted) EndSession(deployed);
                // The site is reported as connected as soon as its entitlement token verifies, but
                // this stub opens no tunnel and carries none of the site's traffic. Only the
                // gateway control-channel messages pass through it, whereas a real VPN driver
                // routes the site's traffic.
                VpnDriverStandIn.Log($"{site.Name}: {(accepted ? $"connected as {site.AllocatedIpv4}" : "entitlement token rejected")}");
            }
        }
        ReportStatus();
    }

    [JsonRpcMethod("undeploy")]
    public void Undeploy()
    {
        lock (_sites) foreach (var name in _sites.Keys.ToList()) Remove(name);
        ReportStatus();
    }

    /// <summary>Drops the site's gateway connection; the next message opens a new one.</summary>
    [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
    public void Disconnect(DisconnectContract gateway)
    {
        lock (_sites) if (_sites.TryGetValue(gateway.Site, out var site)) EndSession(site);
        ReportStatus();
    }

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(SendToContract contract)
    {
        GatewaySession? session;
        lock (_sites)
        {
            _lastTraffic = DateTime.UtcNow;
            _lastId = contract.Id;
            session = _sites.TryGetValue(contract.SiteId, out var site) && site.Token is not null
                ? site.Session ??= new GatewaySession(this, site) : null;
        }
        if (session is null) Notify("send-to-error", new { id = contract.Id, siteId = contract.SiteId });
        else session.Receive(contract.Message);
    }

    internal void SendToClient(string siteId, JsonElement message)
    {
        lock (_sites) _lastTraffic = DateTime.UtcNow;
        Notify("send-to", new { id = _lastId, siteId, message });
    }

    internal void SetAccess(DeployedSite site, List<string> access)
    {
        lock (_sites) site.Access = access;
        VpnDriverStandIn.Log($"{site.Name}: access to [{string.Join(", ", access)}]");
        ReportStatus();
    }

    void ReportStatus()
    {
        object status;
        lock (_sites)
            status = new
            {
                sites = _sites.Values.ToDictionary(site => site.Name, site => site.Status()),
                ip4 = _sites.Values.FirstOrDefault(site => site.Token is not null)?.Ip,
                ip6 = (string?)null,
            };
        Notify("status", status);
    }

    async Task ReportIdleAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        while (await timer.WaitForNextTickAsync() && !_rpc.IsDisposed)
        {
            uint idle;
            lock (_sites)
            {
                if (_sites.Count == 0) continue;
                idle = (uint)(DateTime.UtcNow - _lastTraffic).TotalSeconds;
            }
            Notify("network-idle", new { secondsIdle = idle });
        }
    }

    void Notify(string method, object parameters) =>
        _rpc.NotifyWithParameterObjectAsync(method, parameters).ContinueWith(
            task => VpnDriverStandIn.Log($"{method} not sent: {task.Exception?.InnerException?.Message}"), TaskContinuationOptions.OnlyOnFaulted);

    void Remove(string name)
    {
        EndSession(_sites[name]);
        _sites.Remove(name);
    }

    /// <summary>Ends the site's gateway control channel; the client's reads of it end with the send-to error.</summary>
    void EndSession(DeployedSite site)
    {
        if (site.Session is null) return;
        site.Session.Dispose();
        site.Session = null;
        site.Access = [];
        Notify("send-to-error", new { id = _lastId, siteId = site.Name });
    }

    public void Dispose()
    {
        lock (_sites)
        {
            foreach (var site in _sites.Values) site.Session?.Dispose();
            _sites.Clear();
        }
        _rpc.Dispose();
        _driver.Remove(this);
    }
}

sealed class DeployedSite(string name)
{
    public string Name => name;
    public string? Ip { get; set; }
    /// <summary>The verified entitlement token's payload; null when the site was rejected.</summary>
    public JsonObject? Token { get; set; }
    public GatewaySession? Session { get; set; }
    public List<string> Access { get; set; } = [];

    public object Status() => Token is null
        ? new { status = "error", error = VpnDriverStandIn.ConnectionRefused }
        : new { status = "connected", ip = Ip, access = Access };
}

sealed record DeployContract(List<DeploySite> Sites, string? ClientCertificate);

sealed record DeploySite(string Name, string? AllocatedIpv4, string? EntitlementToken);

sealed record DisconnectContract(string Site);

sealed record SendToContract(string Id, string SiteId, JsonElement Message);
