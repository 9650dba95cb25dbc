namespace Shared.Client.App.Interfaces;

/// <summary>
/// The platform's store for secrets: CA certificates, client certificates, on-boarding cookies and
/// OIDC refresh tokens.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// The CA certificate installed for the host, or null.
    /// </summary>
    string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem);

    string? FetchNextCaCertificate(string host);

    void StoreNextCaCertificate(string host, string caCertificate);

    /// <summary>
    /// Moves the next CA certificate of the host into use and renames the on-boarding cookies stored
    /// under the old prefix to the new one.
    /// </summary>
    void MigrateNextCaCertificate(string host, string oldPrefix, string newPrefix);

    string? FetchClientCertificate(string storageName);

    void StoreClientCertificate(string storageName, string certificate);

    void RemoveClientCertificate(string storageName);

    string? FetchOnBoardingCookie(string key);

    void StoreOnBoardingCookie(string key, string cookie);

    /// <summary>
    /// The JSON of the provider's stored refresh token, or null.
    /// </summary>
    string? FetchOidcRefreshToken(string providerName);

    void StoreOidcRefreshToken(string providerName, string json);

    void RemoveOidcRefreshToken(string providerName);
}
