// Stand-in for the product's controller and its identity providers: one-time password kinds (totp, radius, push, fido2).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace Controller;

sealed class OtpStore
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    readonly ConcurrentDictionary<UserConfig, string> _totpSecrets = new();
    readonly ConcurrentDictionary<UserConfig, string> _lastState = new(); // radius state or fido2 challenge

    string? TotpSecret(UserConfig user) => user.TotpSecret ?? _totpSecrets.GetValueOrDefault(user);

    /// <summary>OtpInitialization body for the kind, or null for an unknown kind.</summary>
    public object? Initialize(UserConfig user, string? kind) => kind switch
    {
        "totp" => InitializeTotp(user),
        "radius" => new
        {
            type = "RadiusChallenge", responseMessage = "Enter the code sent to your phone",
            state = _lastState[user] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
            timeout = 30, inputType = "numeric",
        },
        "push" => new { type = "Push", sendPassword = false, timeout = 30 },
        "fido2" => new
        {
            type = "Fido2", challenge = _lastState[user] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            isRegistrationFlow = false,
        },
        _ => null,
    };

    public bool Check(UserConfig user, string? kind, string? otp, string? state) => otp is not null && kind switch
    {
        "totp" => TotpSecret(user) is { } secret && TotpMatches(Base32Decode(secret), otp),
        "radius" => otp == user.RadiusCode && state is not null && _lastState.GetValueOrDefault(user) == state,
        "push" => true,
        "fido2" => user.Fido2PublicKey is { } key && _lastState.GetValueOrDefault(user) is { } challenge && Fido2Matches(key, challenge, otp),
        _ => false,
    };

    object InitializeTotp(UserConfig user)
    {
        if (TotpSecret(user) is not null) return new { type = "Registered", inputType = "numeric" };
        var secret = Base32Encode(RandomNumberGenerator.GetBytes(20));
        _totpSecrets[user] = secret;
        var otpAuthUrl = $"otpauth://totp/Controller:{Uri.EscapeDataString(user.Username)}?secret={secret}&issuer=Controller";
        var barcode = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(otpAuthUrl, QRCodeGenerator.ECCLevel.M, 5));
        return new { type = "Secret", secret, barcode, otpAuthUrl, inputType = "numeric" };
    }

    // RFC 6238: HMAC-SHA1, 6 digits, 30 s steps, one step of drift either way.
    static bool TotpMatches(byte[] key, string otp)
    {
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var drift = -1; drift <= 1; drift++)
        {
            var counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, step + drift);
            var hash = HMACSHA1.HashData(key, counter);
            var code = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0f)) & 0x7fffffff) % 1_000_000;
            if (code.ToString("D6") == otp) return true;
        }
        return false;
    }

    static bool Fido2Matches(string publicKeyPem, string challenge, string otp)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Unlike a FIDO2 (WebAuthn) assertion, whose signature covers the authenticator data
            // followed by a SHA-256 hash of the client data, this stub reads the otp as an ECDSA
            // signature over the raw challenge bytes alone.
            return key.VerifyData(Convert.FromBase64String(challenge), Convert.FromBase64String(otp), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException) { return false; }
    }

    static string Base32Encode(byte[] data)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5) text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
        }
        if (bits > 0) text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    static byte[] Base32Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            if ((bits += 5) >= 8) bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        return [.. bytes];
    }
}
