// Stand-in for the operating system's certificate store (smart card): PKCS#12 files in a folder, the file's password being the PIN.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;

namespace Platform;

/// <summary>
/// Reads the *.p12 files of a folder. Their certificates must be readable without the password
/// (as the controller stand-in writes them); the password unlocks the private key.
/// </summary>
public class FileCertificateStore(string folder) : ICertificateStore
{
    private static readonly Pkcs12LoaderLimits CertificatesOnly = new() { IgnorePrivateKeys = true };

    public IReadOnlyList<X509Certificate2> ListCertificates()
        => Files().SelectMany(file => X509CertificateLoader.LoadPkcs12CollectionFromFile(file, null, loaderLimits: CertificatesOnly)).ToList();

    public byte[] Sign(X509Certificate2 certificate, byte[] data, string? pin)
    {
        var file = Files().FirstOrDefault(file =>
                       X509CertificateLoader.LoadPkcs12CollectionFromFile(file, null, loaderLimits: CertificatesOnly).Contains(certificate))
                   ?? throw new CryptographicException("The certificate is not in the store.");
        using var unlocked = X509CertificateLoader.LoadPkcs12FromFile(file, pin);
        using var key = unlocked.GetRSAPrivateKey() ?? throw new CryptographicException("Wrong PIN.");
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private IEnumerable<string> Files() => Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.p12") : [];
}
