/*
 * Holds the tokens of the current session and announces changes through three events. Setting
 * AuthenticationData passes its claims token to the ClaimsToken setter, which marks the claims
 * token valid and raises OnClaimsTokenUpdated; setting AuthorizationData marks the entitlement
 * tokens valid and waits for the OnEntitlementTokensUpdated handlers. CleanUp writes the backing
 * fields directly, so it raises no event and leaves both validities as they were.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// A new claims token, also one that comes with authentication data, is valid; new authorization
/// data makes the entitlement tokens valid. Each is announced to the subscribers.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private TokenValidity _claimsTokenValidity;
    private AuthenticationData? _authenticationData;
    private AuthorizationData? _authorizationData;

    public event Action<ClaimsToken>? OnClaimsTokenUpdated;
    public event Action? OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            // A null token is stored without changing the validity or raising the event.
            if (value != null)
            {
                ClaimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            // Only a move into Expired announces: setting Expired twice raises the event once,
            // while Valid then Expired raises it again.
            var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value != null)
            {
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    /// <summary>
    /// The subscribers have handled new authorization data when the setter returns.
    /// </summary>
    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                EntitlementTokensValidity = TokenValidity.Valid;
                // Waits synchronously for the handlers' task; SiteStatusProvider's handler
                // rebuilds the site config within this call.
                AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, value).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>
    /// Null when there is no authorization data or no token has that site name; with duplicate
    /// names the first token wins.
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string siteName) =>
        _authorizationData?.Tokens.FirstOrDefault(token => token.SiteInfo.Name == siteName);

    public void CleanUp()
    {
        _claimsToken = null;
        _authenticationData = null;
        _authorizationData = null;
    }
}
