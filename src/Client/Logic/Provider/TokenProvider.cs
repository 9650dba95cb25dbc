using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// A new claims token, also one that comes with authentication data, is valid.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private AuthenticationData? _authenticationData;

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value != null)
            {
                ClaimsTokenValidity = TokenValidity.Valid;
            }
        }
    }

    public TokenValidity ClaimsTokenValidity { get; set; }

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

    public AuthorizationData? AuthorizationData { get; set; }
}
