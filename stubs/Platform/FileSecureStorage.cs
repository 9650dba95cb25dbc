// Stand-in for the operating system's secure store (keychain): secrets kept as a plain JSON file.
using System.Text.Json;
using Shared.Client.App.Interfaces;

namespace Platform;

/// <summary>
/// Keeps the secrets in sections of one JSON file in the data folder, written on every change.
/// </summary>
public class FileSecureStorage(string folder) : ISecureStorage
{
    private const string CaCertificates = "caCertificates";
    private const string NextCaCertificates = "nextCaCertificates";
    private const string ClientCertificates = "clientCertificates";
    private const string OnBoardingCookies = "onBoardingCookies";
    private const string OidcRefreshTokens = "oidcRefreshTokens";

    private readonly string _path = Path.Combine(folder, "secure-storage.json");
    private readonly object _lock = new();

    public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Fetch(CaCertificates, host);

    public string? FetchNextCaCertificate(string host) => Fetch(NextCaCertificates, host);

    public void StoreNextCaCertificate(string host, string caCertificate) => Change(sections => sections[NextCaCertificates][host] = caCertificate);

    public void MigrateNextCaCertificate(string host, string oldPrefix, string newPrefix) => Change(sections =>
    {
        if (sections[NextCaCertificates].Remove(host, out var next))
        {
            sections[CaCertificates][host] = next;
        }

        var cookies = sections[OnBoardingCookies];
        foreach (var key in cookies.Keys.Where(key => key.StartsWith(oldPrefix, StringComparison.Ordinal)).ToList())
        {
            cookies.Remove(key, out var cookie);
            cookies[newPrefix + key[oldPrefix.Length..]] = cookie!;
        }
    });

    public string? FetchClientCertificate(string storageName) => Fetch(ClientCertificates, storageName);

    public void StoreClientCertificate(string storageName, string certificate) => Change(sections => sections[ClientCertificates][storageName] = certificate);

    public void RemoveClientCertificate(string storageName) => Change(sections => sections[ClientCertificates].Remove(storageName));

    public string? FetchOnBoardingCookie(string key) => Fetch(OnBoardingCookies, key);

    public void StoreOnBoardingCookie(string key, string cookie) => Change(sections => sections[OnBoardingCookies][key] = cookie);

    public string? FetchOidcRefreshToken(string providerName) => Fetch(OidcRefreshTokens, providerName);

    public void StoreOidcRefreshToken(string providerName, string json) => Change(sections => sections[OidcRefreshTokens][providerName] = json);

    public void RemoveOidcRefreshToken(string providerName) => Change(sections => sections[OidcRefreshTokens].Remove(providerName));

    private string? Fetch(string section, string key)
    {
        lock (_lock)
        {
            return Load()[section].GetValueOrDefault(key);
        }
    }

    private void Change(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        lock (_lock)
        {
            var sections = Load();
            change(sections);
            File.WriteAllText(_path, JsonSerializer.Serialize(sections));
        }
    }

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        var sections = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path))!
            : new();
        foreach (var section in new[] { CaCertificates, NextCaCertificates, ClientCertificates, OnBoardingCookies, OidcRefreshTokens })
        {
            sections.TryAdd(section, new());
        }

        return sections;
    }
}
