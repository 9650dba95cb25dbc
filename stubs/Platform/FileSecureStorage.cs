// Stand-in for the operating system's secure store (keychain): secrets kept as a plain JSON file.
using System.Text;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Platform;

/// <summary>
/// Keeps the secrets in sections of one JSON file in the data folder, written on every change. The
/// whole file is the blob a UI may keep (<see cref="OnChanged"/>) and give back.
/// </summary>
public class FileSecureStorage(string folder) : ISecureStorage
{
    private const string CaCertificates = "caCertificates";
    private const string NextCaCertificates = "nextCaCertificates";
    private const string ClientCertificates = "clientCertificates";
    private const string OnBoardingCookies = "onBoardingCookies";
    private const string CredentialsSection = "credentials";
    private const string OidcRefreshTokens = "oidcRefreshTokens";

    private readonly string _path = Path.Combine(folder, "secure-storage.json");
    private readonly object _lock = new();

    public event Action? OnReload;

    /// <summary>
    /// The store's new blob after each change.
    /// </summary>
    public event Action<string>? OnChanged;

    public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Fetch(CaCertificates, host);

    public void StoreCaCertificate(string host, string caCertificate) => Change(sections => sections[CaCertificates][host] = caCertificate);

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

    public Credentials? FetchCredentials(string profile) =>
        Fetch(CredentialsSection, profile)?.Split('\n', 2) is [var username, var password]
            ? new Credentials(username, new SecureBytes(Convert.FromBase64String(password)))
            : null;

    public bool HasCredentials(string profile) => Fetch(CredentialsSection, profile) != null;

    public void StoreCredentials(Credentials credentials, string profile) => Change(sections =>
        sections[CredentialsSection][profile] = $"{credentials.Username}\n{Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Password))}");

    public void RemoveCredentials(string profile) => Change(sections => sections[CredentialsSection].Remove(profile));

    public string? FetchOidcRefreshToken(string providerName) => Fetch(OidcRefreshTokens, providerName);

    public void StoreOidcRefreshToken(string providerName, string json) => Change(sections => sections[OidcRefreshTokens][providerName] = json);

    public void RemoveOidcRefreshToken(string providerName) => Change(sections => sections[OidcRefreshTokens].Remove(providerName));

    public void SaveFromBlob(string blob)
    {
        lock (_lock)
        {
            JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(blob);
            File.WriteAllText(_path, blob);
        }

        OnReload?.Invoke();
    }

    public void Wipe() => Change(sections => sections.Clear());

    private string? Fetch(string section, string key)
    {
        lock (_lock)
        {
            return Load()[section].GetValueOrDefault(key);
        }
    }

    private void Change(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        string blob;
        lock (_lock)
        {
            var sections = Load();
            change(sections);
            blob = JsonSerializer.Serialize(sections);
            File.WriteAllText(_path, blob);
        }

        OnChanged?.Invoke(blob);
    }

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        var sections = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path))!
            : new();
        foreach (var section in new[] { CaCertificates, NextCaCertificates, ClientCertificates, OnBoardingCookies, CredentialsSection, OidcRefreshTokens })
        {
            sections.TryAdd(section, new());
        }

        return sections;
    }
}
