/*
 * RenewTokenAsync first tries the refresh grant. When that is skipped or refused, it opens the
 * base class's loopback listener and sends the authorization link that CreateLink builds. When the
 * browser comes back, ReceiveAsync checks the state and redeems the code through the same
 * RequestTokensAsync. That method writes the ID token, username and refresh token onto the
 * provider object it was given.
 */
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets the ID token of an OpenID Connect provider: from the refresh token when there is one,
/// otherwise through the browser with the authorization code flow.
/// </summary>
public class OidcHandler : ProviderHandler
{
    private readonly OidcProvider _provider;
    private readonly ISecureStorage _storage;
    private readonly HttpClient _httpClient;
    private readonly bool _freshSignIn;
    /// <summary>
    /// Holds 16 random bytes as 32 lowercase hex characters, one value per handler. It is sent as
    /// the state parameter and compared in ReceiveAsync, so answers that belong to another sign-in
    /// are turned away.
    /// </summary>
    private readonly string _state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    private readonly AuthCodeReceived _onAuthCode;

    public OidcHandler(OidcProvider provider, ISecureStorage storage, HttpClient httpClient, bool freshSignIn,
        string listenerHost, Action<string, Guid?> sendLink) : base(listenerHost, sendLink)
    {
        _provider = provider;
        _storage = storage;
        _httpClient = httpClient;
        _freshSignIn = freshSignIn;
        // The redirect URI must equal the one in the link, so it is read from RedirectUri, which
        // StartSignIn sets before the link goes out.
        _onAuthCode = async code => await RequestTokensAsync(("grant_type", "authorization_code"), ("code", code),
            ("redirect_uri", RedirectUri)).ConfigureAwait(false);
    }

    public override async Task<bool> RenewTokenAsync(Func<Task> onNewInputRequired, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        // The refresh grant is skipped when the handler was made for a fresh sign-in, when the
        // user is being switched, or when no refresh token is known. Each of these goes straight
        // to the browser.
        if (!_freshSignIn && !switchUser && !string.IsNullOrEmpty(_provider.RefreshToken))
        {
            if (await RequestTokensAsync(("grant_type", "refresh_token"), ("refresh_token", _provider.RefreshToken)).ConfigureAwait(false))
            {
                return true;
            }

            Log.Info("The OIDC refresh token was refused; signing in through the browser.");
            // The token is cleared from both the provider and storage so a later renewal does not
            // offer a refused token again.
            _provider.RefreshToken = null;
            _storage.RemoveOidcRefreshToken(_provider.Name);
        }

        // Also reached after a refused refresh grant. The browser's answer is handled on the
        // listener task, not here.
        StartSignIn(onNewInputRequired, liveAppInstance, switchUser);
        return false;
    }

    /// <summary>
    /// Sends the sign-in link again while the listener still waits.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance) => SendLink(switchUser, liveAppInstance);

    /// <summary>
    /// prompt=login asks the provider to show its sign-in page even when the browser already has a
    /// session there.
    /// </summary>
    protected override string CreateLink(bool switchUser)
        => $"{_provider.AuthorizationEndpoint}?" + Query(("response_type", "code"), ("scope", "openid"),
            ("client_id", _provider.ClientId), ("redirect_uri", RedirectUri), ("state", _state))
           + (switchUser || _freshSignIn ? "&prompt=login" : "");

    protected override async Task<bool> ReceiveAsync(NameValueCollection query)
    {
        // A missing or foreign state returns false, so the listener answers 400 and keeps waiting
        // for the real answer.
        if (query["state"] != _state)
        {
            return false;
        }

        if (query["code"] is { } code)
        {
            await _onAuthCode(code).ConfigureAwait(false);
        }
        else
        {
            // A refusal still returns true below: the listener closes and onNewInputRequired runs,
            // and the caller finds no new token.
            Log.Warn($"The OIDC provider refused the sign-in: {query["error"]} {query["error_description"]}");
        }

        return true;
    }

    /// <summary>
    /// Asks the token endpoint for tokens; false when it refuses. The ID token goes on the
    /// provider, the refresh token into the secure storage.
    /// </summary>
    /// <exception cref="IOErrorMessageException">The token endpoint cannot be reached.</exception>
    private async Task<bool> RequestTokensAsync(params (string Name, string? Value)[] parameters)
    {
        // client_id is added to every request, and a null value is sent as empty. Parameter names
        // must be distinct, because ToDictionary throws on duplicates.
        var form = parameters.Append(("client_id", _provider.ClientId))
            .ToDictionary(p => p.Item1, p => p.Item2 ?? "");
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsync(_provider.TokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            Log.Warn($"The OIDC token endpoint cannot be reached: {e.Message}");
            // Only a failed request becomes the user-facing connection error; an HTTP error status
            // is treated below as a refusal.
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var tokens = response.IsSuccessStatusCode ? JsonNode.Parse(body) : null;
            // An error status, or a body without a string id_token, counts as a refusal and
            // returns false.
            if (tokens?["id_token"]?.GetValue<string>() is not { } idToken)
            {
                Log.Warn($"The OIDC token endpoint refused ({(int)response.StatusCode}): {body}");
                return false;
            }

            _provider.IdToken = idToken;
            // The username is read from the JWT's middle segment, the payload, decoded as
            // base64url. For a token "h.p.s" the payload "p" is parsed. A missing
            // preferred_username claim leaves Username null.
            _provider.Username = JsonNode.Parse(Base64Url.DecodeFromChars(idToken.Split('.')[1]))?["preferred_username"]?.GetValue<string>();
            // A response without a refresh token clears the in-memory one, but storage is written
            // only when a new token arrives.
            _provider.RefreshToken = tokens["refresh_token"]?.GetValue<string>();
            if (_provider.RefreshToken != null)
            {
                _storage.StoreOidcRefreshToken(_provider.Name, new OidcRefreshToken(_provider.RefreshToken, _provider.Username).ToJson());
            }

            Log.Info($"OIDC tokens received for '{_provider.Username}'.");
            return true;
        }
    }
}
