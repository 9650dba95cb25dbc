// Stand-in for a FIDO2 security key: a P-256 private key from a PEM file, guarded by a PIN.
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;

namespace Platform;

/// <summary>
/// Signs challenges (ECDSA P-256, SHA-256) with the key of a PEM file; a PIN given here must be given to sign.
/// </summary>
public class FileFido2Authenticator(string keyPemFile, string? pin) : IFido2Authenticator
{
    public bool PinRequired => pin != null;

    public string Sign(string challenge, string? givenPin)
    {
        if (givenPin != pin)
        {
            throw new CryptographicException("Wrong PIN.");
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(keyPemFile));
        return Convert.ToBase64String(key.SignData(Convert.FromBase64String(challenge), HashAlgorithmName.SHA256));
    }
}
