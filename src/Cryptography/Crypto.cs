using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text.
    /// </summary>
    public static string ComputeSha256Hash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Lowercase hex SHA-256 of the DER form of a PEM certificate (its first certificate).
    /// </summary>
    public static string GetSha256ThumbprintLower(this string pemCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(pemCertificate);
        return Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }
}

/// <summary>
/// Secret bytes that are cleared when disposed.
/// </summary>
public sealed class SecureBytes(byte[] bytes) : IDisposable
{
    private readonly byte[] _bytes = (byte[])bytes.Clone();

    public static SecureBytes Empty => new([]);

    public int Length => _bytes.Length;

    public SecureBytes Clone() => new(_bytes);

    public string ToUnsecureString() => Encoding.UTF8.GetString(_bytes);

    public void Dispose() => Array.Clear(_bytes);
}
