namespace Shared.Client.Tokens;

/// <summary>
/// A gateway rejected the token with this id.
/// </summary>
public abstract class TokenRejectedException(string message, Exception innerException, string tokenId)
    : Exception(message, innerException)
{
    public string TokenId { get; } = tokenId;
}

public class ClaimsTokenInvalidException(string message, Exception innerException, string tokenId)
    : TokenRejectedException(message, innerException, tokenId);

/// <summary>
/// The claims token expired or was revoked.
/// </summary>
public class NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenRejectedException(message, innerException, tokenId);

/// <summary>
/// The entitlement token is invalid, expired or revoked.
/// </summary>
public class NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenRejectedException(message, innerException, tokenId);

/// <summary>
/// The gateway did not accept the device's claims.
/// </summary>
public class InvalidDeviceClaimsException(string message, Exception innerException) : Exception(message, innerException);
