using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with the ID token of an OpenID Connect provider; its refresh token renews the ID token
/// without the user.
/// </summary>
public class OidcProvider : IdentityProvider
{
    public OidcProvider(ProviderNameObject details) : base(details.Name) => UpdateDetails(details);

    public string? AuthorizationEndpoint { get; private set; }

    public string? TokenEndpoint { get; private set; }

    public string? ClientId { get; private set; }

    public string? IdToken { get; set; }

    public string? RefreshToken { get; set; }

    public string? Username { get; set; }

    public bool HasTokens => !string.IsNullOrEmpty(IdToken);

    public override bool RequireUiAction => string.IsNullOrEmpty(RefreshToken);

    public void UpdateDetails(ProviderNameObject details)
    {
        AuthorizationEndpoint = details.AuthorizationEndpoint;
        TokenEndpoint = details.TokenEndpoint;
        ClientId = details.ClientId;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.IdToken = IdToken;
        return contract;
    }

    /// <summary>
    /// The ID token serves one sign-in; the refresh token stays for the next renewal.
    /// </summary>
    public override void DiscardToken(bool force = false) => IdToken = null;
}

/// <summary>
/// A refresh token kept in the secure storage with the user it belongs to.
/// </summary>
public class OidcRefreshToken(string refreshToken, string? username)
{
    public string RefreshToken { get; } = refreshToken;

    public string? Username { get; } = username;

    /// <exception cref="FormatException">The JSON is malformed.</exception>
    public static OidcRefreshToken? CreateFromJson(string? json)
        => string.IsNullOrEmpty(json) ? null : json.ToObject<OidcRefreshToken>();
}
