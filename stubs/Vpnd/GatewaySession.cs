// Stand-in for the privileged VPN driver and the gateways behind it: a site gateway's control channel.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nerdbank.Streams;
using StreamJsonRpc;

namespace Vpnd;

/// <summary>
/// The gateway side of a site's control channel, JSON-RPC carried in send-to messages. Login and
/// token updates are checked against the controller's signature; an entitlement is granted once
/// each of its conditions is met, and an unmet condition gets its remedy requested once per login.
/// </summary>
sealed class GatewaySession : IDisposable
{
    // The client's ControlChannelClient.ControlChannelErrorCodes.
    const int NoSession = 0, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4, ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6, UntrustedClaimsTokenInvalid = 9;

    readonly DriverLink _link;
    readonly DeployedSite _site;
    readonly JsonRpc _rpc;
    readonly Stream _channel;
    readonly object _gate = new();
    readonly HashSet<string> _remedied = [], _delivered = [], _acknowledged = [];
    JsonObject? _claims, _entitlement;

    public GatewaySession(DriverLink link, DeployedSite site)
    {
        _link = link;
        _site = site;
        var (gatewaySide, channelSide) = FullDuplexStream.CreatePair();
        _channel = channelSide;
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(gatewaySide, gatewaySide, VpnDriverStandIn.Formatter()), this);
        _rpc.StartListening();
        _ = ForwardAsync();
    }

    public void Receive(JsonElement message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.GetRawText() + "\n");
        lock (_channel) _channel.Write(bytes);
    }

    async Task ForwardAsync()
    {
        using var reader = new StreamReader(_channel);
        try
        {
            while (await reader.ReadLineAsync() is { } line) _link.SendToClient(_site.Name, JsonSerializer.Deserialize<JsonElement>(line));
        }
        catch (ObjectDisposedException) { }
    }

    [JsonRpcMethod("login", UseSingleObjectParameterDeserialization = true)]
    public bool Login(AuthTokens tokens)
    {
        lock (_gate)
        {
            Accept(tokens, true);
            _remedied.Clear();
            _delivered.Clear();
            _acknowledged.Clear();
        }
        VpnDriverStandIn.Log($"{_site.Name}: login of {_claims!["username"]}");
        Evaluate();
        return true;
    }

    /// <summary>A display message delivered before the update counts as acknowledged by it.</summary>
    [JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
    public bool UpdateTokens(AuthTokens tokens)
    {
        lock (_gate)
        {
            RequireSession();
            Accept(tokens, false);
            _acknowledged.UnionWith(_delivered);
        }
        Evaluate();
        return true;
    }

    [JsonRpcMethod("unreachable-sites", UseSingleObjectParameterDeserialization = true)]
    public bool UnreachableSites(JsonElement contract)
    {
        lock (_gate) RequireSession();
        VpnDriverStandIn.Log($"{_site.Name}: client cannot reach {contract.GetProperty("sites")}");
        return true;
    }

    void RequireSession()
    {
        if (_claims is null) throw Error(NoSession, "No session; log in first.");
    }

    /// <summary>Takes the tokens given; a login needs both the claims and the entitlement token.</summary>
    void Accept(AuthTokens tokens, bool login)
    {
        var claims = login || tokens.ClaimsToken is not null
            ? Check(tokens.ClaimsToken, token => token["expires"], ClaimsTokenInvalid, ClaimsTokenExpired) : _claims!;
        var entitlement = login || tokens.EntitlementToken is not null
            ? Check(tokens.EntitlementToken, token => token["tokenInfo"]?["expires"], EntitlementTokenInvalid, EntitlementTokenExpired) : _entitlement!;
        if ((string?)entitlement["siteInfo"]?["name"] != _site.Name || (string?)entitlement["tokenInfo"]?["username"] != (string?)claims["username"])
            throw Error(EntitlementTokenInvalid, "The entitlement token is not this site's or this user's.");
        if (tokens.UntrustedClaimsToken is { Length: > 0 } device && VpnDriverStandIn.Payload(device) is null)
            throw Error(UntrustedClaimsTokenInvalid, "The device claims token is malformed.");
        _claims = claims;
        _entitlement = entitlement;
    }

    JsonObject Check(string? jwt, Func<JsonObject, JsonNode?> expires, int invalid, int expired) =>
        _link.Driver.Verify(jwt) is not { } payload ? throw Error(invalid, "The token's signature does not verify.")
        : VpnDriverStandIn.Expired(expires(payload)) ? throw Error(expired, "The token has expired.") : payload;

    static LocalRpcException Error(int code, string message) => new(message) { ErrorCode = code };

    /// <summary>
    /// A condition is met when the claims token holds its claim, or, for a display message, once
    /// the message was acknowledged.
    /// </summary>
    void Evaluate()
    {
        var access = new List<string>();
        lock (_gate)
        {
            foreach (var entitlement in _entitlement!["siteEntitlements"]?["entitlements"]?.AsArray() ?? [])
            {
                var conditions = entitlement!["conditions"]?.AsArray() ?? [];
                var met = true;
                for (var i = 0; i < conditions.Count; i++)
                {
                    var condition = conditions[i]!.AsObject();
                    var id = $"{_site.Name}/{entitlement["name"]}/{i}";
                    if ((string?)condition["remedy"] == "display-message"
                            ? _acknowledged.Contains(id)
                            : _claims!["claims"]?[(string?)condition["claim"] ?? ""] is not null)
                        continue;
                    met = false;
                    if (_remedied.Add(id)) _ = RemedyAsync(condition, id);
                }
                if (met) access.Add((string)entitlement["name"]!);
            }
        }
        _link.SetAccess(_site, access);
    }

    /// <summary>
    /// Requests the condition's remedy: the condition's fields but "remedy" (the method) and
    /// "claim" (sent as claimSuffix), with an action identifier; a choice's actions get theirs.
    /// </summary>
    async Task RemedyAsync(JsonObject condition, string id)
    {
        var method = (string)condition["remedy"]!;
        var request = new JsonObject { ["actionIdentifier"] = id };
        foreach (var (key, value) in condition)
            if (key is not ("remedy" or "claim")) request[key] = value?.DeepClone();
        request["claimSuffix"] = condition["claim"]?.DeepClone();
        if (method == "remedy-actions-one-of")
        {
            request["groupId"] = id;
            var actions = request["actions"]?.AsArray() ?? [];
            for (var i = 0; i < actions.Count; i++)
            {
                actions[i]!["actionIdentifier"] = $"{id}/{i}";
                actions[i]!["claimSuffix"] = condition["claim"]?.DeepClone();
            }
        }
        VpnDriverStandIn.Log($"{_site.Name}: requesting {method} for {id}");
        try
        {
            await _rpc.InvokeWithParameterObjectAsync(method, request);
            lock (_gate) _delivered.Add(id);
        }
        catch (Exception e) when (e is RemoteInvocationException or ConnectionLostException or ObjectDisposedException)
        {
            VpnDriverStandIn.Log($"{_site.Name}: {method} failed: {e.Message}");
            lock (_gate) _remedied.Remove(id);
        }
    }

    public void Dispose()
    {
        _rpc.Dispose();
        _channel.Dispose();
    }
}

sealed record AuthTokens(string? ClaimsToken, string? UntrustedClaimsToken, string? EntitlementToken);
