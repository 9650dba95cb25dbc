namespace Shared.Client.App.Interfaces;

/// <summary>
/// The platform's FIDO2 authenticator (security key).
/// </summary>
public interface IFido2Authenticator
{
    bool PinRequired { get; }

    /// <summary>
    /// Signs the controller's base64 challenge and returns the base64 signature.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The PIN is wrong or missing.</exception>
    string Sign(string challenge, string? pin);
}
