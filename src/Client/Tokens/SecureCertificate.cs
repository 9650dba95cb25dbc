using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Tokens;

/// <summary>
/// A certificate of the platform's certificate store. Its key signs behind a PIN, which is cached
/// while pin caching is on.
/// </summary>
public class SecureCertificate(ICertificateStore store, X509Certificate2 certificate)
{
    private string? _pin;

    /// <summary>
    /// The SHA-256 thumbprint, lower-case hex.
    /// </summary>
    public string Id { get; } = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));

    /// <summary>
    /// Signs the data; without a PIN the cached one is used. The PIN that worked is cached only
    /// when cachePin is set.
    /// </summary>
    /// <exception cref="ErrorMessageException">The PIN is wrong.</exception>
    public SignedData Sign(string data, string? pin, bool cachePin)
    {
        pin ??= _pin;
        byte[] signature;
        try
        {
            signature = store.Sign(certificate, Encoding.UTF8.GetBytes(data), pin);
        }
        catch (CryptographicException e)
        {
            Log.Warn($"Signing with certificate {Id} failed: {e.Message}");
            _pin = null;
            throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        }

        _pin = cachePin ? pin : null;
        return new SignedData(Convert.ToBase64String(certificate.RawData), data, Convert.ToBase64String(signature));
    }

    public bool HasCachedPin => _pin != null;

    public void RemoveCertificatePin() => _pin = null;
}
