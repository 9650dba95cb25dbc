// Stand-in for the product's controller and its identity providers: CA, TLS certificate and JWT signing.
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Controller;

sealed class Pki
{
    public X509Certificate2 Ca { get; }
    public RSA CaKey { get; } = RSA.Create();
    public X509Certificate2 ServerCertificate { get; }
    public RSA SigningKey { get; } = RSA.Create();

    public Pki(string dir)
    {
        string P(string file) => Path.Combine(dir, file);
        var now = DateTimeOffset.UtcNow;
        if (!File.Exists(P("ca.crt")))
        {
            using var caKey = RSA.Create(2048);
            var caRequest = Request(new X500DistinguishedName("CN=Stand-in Controller CA"), caKey);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
            using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));

            using var serverKey = RSA.Create(2048);
            var request = Request(new X500DistinguishedName("CN=localhost"), serverKey);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var server = Issue(request, ca, caKey, now.AddDays(-1), now.AddYears(5));

            File.WriteAllText(P("ca.crt"), ca.ExportCertificatePem());
            File.WriteAllText(P("ca.key"), caKey.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(P("server.crt"), server.ExportCertificatePem());
            File.WriteAllText(P("server.key"), serverKey.ExportPkcs8PrivateKeyPem());
        }
        if (!File.Exists(P("signing-key.pem")))
        {
            using var key = RSA.Create(2048);
            File.WriteAllText(P("signing-key.pem"), key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(P("signing-public.pem"), key.ExportSubjectPublicKeyInfoPem());
        }

        Ca = X509Certificate2.CreateFromPem(File.ReadAllText(P("ca.crt")));
        CaKey.ImportFromPem(File.ReadAllText(P("ca.key")));
        using var pem = X509Certificate2.CreateFromPem(File.ReadAllText(P("server.crt")), File.ReadAllText(P("server.key")));
        ServerCertificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        SigningKey.ImportFromPem(File.ReadAllText(P("signing-key.pem")));
    }

    public string IssueClientCertificate(RSA publicKey, string username, int days)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(username);
        var request = Request(subject.Build(), publicKey);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        var now = DateTimeOffset.UtcNow;
        using var certificate = Issue(request, Ca, CaKey, now.AddMinutes(-5), now.AddDays(days));
        return certificate.ExportCertificatePem();
    }

    /// <summary>
    /// A client certificate with its key as PKCS#12: the certificate readable by anyone (as on a smart
    /// card), the key encrypted with the PIN.
    /// </summary>
    public byte[] IssuePkcs12(string username, string pin)
    {
        using var key = RSA.Create(2048);
        using var certificate = X509Certificate2.CreateFromPem(IssueClientCertificate(key, username, 365));
        var certificates = new Pkcs12SafeContents();
        certificates.AddCertificate(certificate);
        var keys = new Pkcs12SafeContents();
        keys.AddShroudedKey(key, pin, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
        var builder = new Pkcs12Builder();
        builder.AddSafeContentsUnencrypted(certificates);
        builder.AddSafeContentsUnencrypted(keys);
        builder.SealWithoutIntegrity();
        return builder.Encode();
    }

    /// <summary>Common name of a certificate issued by our CA whose key made the signature; otherwise null.</summary>
    public string? Signer(string certificateBase64, byte[] data, string signatureBase64)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateBase64));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(Ca);
            using var key = certificate.GetRSAPublicKey();
            return chain.Build(certificate) && key is not null
                && key.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? certificate.GetNameInfo(X509NameType.SimpleName, false) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    static CertificateRequest Request(X500DistinguishedName subject, RSA key) =>
        new(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    static X509Certificate2 Issue(CertificateRequest request, X509Certificate2 ca, RSA caKey, DateTimeOffset from, DateTimeOffset to)
    {
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        return request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), from, to, serial);
    }
}

sealed class Jwt(RSA key)
{
    static readonly string Header = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8);

    public string Sign(object payload)
    {
        var body = Header + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, JsonSerializerOptions.Web));
        var signature = key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return body + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>Payload of a token signed with our key whose <c>expires</c> has not passed; otherwise null.</summary>
    public JsonObject? Verify(string? token)
    {
        if (token?.Split('.') is not [var header, var payload, var signature]) return null;
        try
        {
            if (!key.VerifyData(Encoding.ASCII.GetBytes(header + "." + payload), Base64Url.DecodeFromChars(signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            return JsonNode.Parse(Base64Url.DecodeFromChars(payload)) is JsonObject claims
                && DateTimeOffset.TryParse((string?)claims["expires"], CultureInfo.InvariantCulture, out var expires)
                && expires > DateTimeOffset.UtcNow ? claims : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>Payload of any token, signature not checked (device claims tokens are unsigned).</summary>
    public static JsonNode? Decode(string token)
    {
        try { return token.Split('.') is [_, var payload, ..] ? JsonNode.Parse(Base64Url.DecodeFromChars(payload)) : null; }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }
}
