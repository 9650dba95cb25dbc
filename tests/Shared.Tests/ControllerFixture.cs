using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Controller;
using Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider;

namespace Shared.Tests;

/// <summary>
/// The controller stand-in with its example configuration, on a free loopback port.
/// </summary>
public sealed class ControllerFixture : IAsyncLifetime
{
    public ControllerStandIn StandIn { get; private set; } = null!;

    public ControllerUrl Url { get; private set; } = null!;

    public string SigningPublicKey => File.ReadAllText(Path.Combine(_dataFolder, "signing-public.pem"));

    /// <summary>
    /// The PKCS#12 client certificates the stand-in issued to the certificate provider's users.
    /// </summary>
    public string CertificateFolder => Path.Combine(_dataFolder, "certificates");

    private string _dataFolder = "";

    public async Task InitializeAsync()
    {
        var port = FreePort();
        _dataFolder = Directory.CreateTempSubdirectory().FullName;
        StandIn = ControllerStandIn.Create(["--port", port.ToString(), "--data", _dataFolder]);
        Url = new ControllerUrl(new Uri($"https://127.0.0.1:{port}/"));
        await StandIn.App.StartAsync();
    }

    public Task DisposeAsync() => StandIn.App.StopAsync();

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Follows a sign-in link as a browser would, the form filled in, to the client's listener;
    /// returns the listener's page.
    /// </summary>
    public static async Task<string> SignInAtLinkAsync(string link, string username, string password)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        using var redirect = await browser.GetAsync($"{link}&username={username}&password={password}");
        return await browser.GetStringAsync(redirect.Headers.Location);
    }

    /// <summary>
    /// RFC 6238 code of a base32 secret at the current time.
    /// </summary>
    public static string Totp(string base32Secret)
    {
        var bits = string.Concat(base32Secret.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0f;
        var code = ((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1_000_000;
        return code.ToString("D6");
    }
}

[CollectionDefinition(nameof(ControllerFixture))]
public class ControllerCollection : ICollectionFixture<ControllerFixture>;

/// <summary>
/// The client's controller pieces joined as the service joins them, with storage in a new folder.
/// </summary>
public sealed class ControllerClient
{
    public ControllerClient()
    {
        var systemInformation = new SystemInformation();
        Storage = new FileSecureStorage(Directory.CreateTempSubdirectory().FullName);
        Certificates = new CertificateProvider(Storage, Tokens);
        DeviceClaims = new DeviceClaimsHandler(systemInformation);
        Api = new ControllerApi(Storage, systemInformation, Certificates, Tokens, new Setup(), DeviceClaims, new OverrideSrcIpProvider(), 10);
        LoginApi = new ControllerLoginApi(Api, Certificates, Storage, Tokens, false);
    }

    public DeviceClaimsHandler DeviceClaims { get; }

    public ControllerApi Api { get; }

    public TokenProvider Tokens { get; } = new();

    public FileSecureStorage Storage { get; }

    public CertificateProvider Certificates { get; }

    public ControllerLoginApi LoginApi { get; }
}
