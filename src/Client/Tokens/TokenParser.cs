using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads and writes JWTs (header.payload.signature, base64url). The client reads the payloads of
/// the controller's tokens and keeps the raw tokens; only ParseJwt checks a signature.
/// </summary>
public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(this string token)
    {
        try
        {
            return new ClaimsToken(token, Payload(token).ToObject<ClaimsInfo>());
        }
        catch (FormatException e)
        {
            throw new InvalidClaimsTokenException($"The claims token is malformed. {e.Message}", e);
        }
    }

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        var entitlementToken = Payload(token).ToObject<EntitlementToken>();
        entitlementToken.Raw = token;
        return entitlementToken;
    }

    /// <summary>
    /// The payload of an RS256 JWT whose signature the given public key verifies.
    /// </summary>
    /// <exception cref="CryptographicException">The signature does not verify.</exception>
    /// <exception cref="FormatException">The token is malformed.</exception>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        var parts = jwt.Split('.');
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (parts.Length != 3 || !rsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"),
                Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT's signature does not verify.");
        }

        return Payload(jwt).ToObject<T>();
    }

    /// <summary>
    /// An unsigned JWT of the device's claims.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
        => $"{Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Encode(deviceClaimsToken.Claims.ToJson())}.";

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    private static string Payload(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts.");
        }

        return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1]));
    }
}
