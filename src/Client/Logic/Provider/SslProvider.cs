using Shared.Client.Logic.Provider.Interfaces;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Key pairs and client certificates through the native shim.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;
    private const string PublicKeyBegin = "-----BEGIN PUBLIC KEY-----";

    /// <summary>
    /// The shim answers the private key PEM followed by the public key PEM.
    /// </summary>
    public KeyPair GenerateKeyPair()
    {
        var pem = SslWrapper.shim_rsa_keygen(KeySize) ?? throw new InvalidOperationException("Key generation failed.");
        var split = pem.IndexOf(PublicKeyBegin, StringComparison.Ordinal);
        return new KeyPair(pem[..split], pem[split..]);
    }

    /// <summary>
    /// A PKCS#12 of the signed certificate and the private key, base64 encoded.
    /// </summary>
    public string CreateCertificate(KeyPair keyPair, string signedCertificate)
        => SslWrapper.shim_pkcs12_create(signedCertificate, keyPair.PrivateKey)
           ?? throw new InvalidOperationException("The signed certificate does not match the key pair.");
}
