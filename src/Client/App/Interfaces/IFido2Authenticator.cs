namespace Shared.Client.App.Interfaces;

/// <summary>
/// The user's FIDO2 security key.
/// </summary>
public interface IFido2Authenticator
{
    bool PinRequired { get; }

    /// <summary>
    /// The base64 signature of the base64 challenge.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The PIN is wrong or missing.</exception>
    string Sign(string challenge, string? pin);
}
