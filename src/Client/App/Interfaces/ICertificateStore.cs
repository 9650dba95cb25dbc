using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The platform's certificate store (smart card or key chain): certificates whose private keys
/// sign behind a PIN.
/// </summary>
public interface ICertificateStore
{
    IReadOnlyList<X509Certificate2> ListCertificates();

    /// <summary>
    /// Signs the data (SHA-256) with the certificate's private key, unlocked by the PIN.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The PIN is wrong or the key is missing.</exception>
    byte[] Sign(X509Certificate2 certificate, byte[] data, string? pin);
}
