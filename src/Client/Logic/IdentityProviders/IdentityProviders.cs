using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of the controller; it builds the body of a sign-in.
/// </summary>
public abstract class IdentityProvider(string name)
{
    public string Name { get; } = name;

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract) => contract.Type switch
    {
        "Credentials" => new CredentialProvider(contract.Name),
        "Saml" => new SamlProvider(contract.Name) { LoginUrl = contract.LoginUrl },
        "Oidc" => new OidcProvider(contract),
        "Certificate" => new CertificateProvider(contract.Name),
        _ => throw new ArgumentException($"Identity provider type '{contract.Type}' is not supported.")
    };

    /// <summary>
    /// Whether renewing the token needs the user; only a remembered password or an OIDC refresh
    /// token renews without them.
    /// </summary>
    public virtual bool RequireUiAction => true;

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        => new() { ProviderName = Name, DeviceId = deviceInfo.DeviceId, Hostname = deviceInfo.Hostname };

    /// <summary>
    /// Drops what a sign-in used once; forced after a rejection.
    /// </summary>
    public virtual void DiscardToken(bool force = false)
    {
    }

    public override string ToString() => $"{GetType().Name} '{Name}'";
}

/// <summary>
/// Signs in with a user name and password.
/// </summary>
public class CredentialProvider(string name) : IdentityProvider(name), IRememberMe
{
    public Credentials? Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => !RememberMe;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }

    /// <summary>
    /// Rejected credentials are dropped; accepted ones stay for the password remedies.
    /// </summary>
    public override void DiscardToken(bool force = false)
    {
        if (force)
        {
            Credentials = null;
        }
    }
}

/// <summary>
/// Signs in with the SAML response of an external identity provider, used once.
/// </summary>
public class SamlProvider(string name) : IdentityProvider(name)
{
    /// <summary>
    /// The provider's sign-in page, which sends the SAML response to the relay URL it is given.
    /// </summary>
    public string? LoginUrl { get; init; }

    public string? SamlResponse { get; set; }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = SamlResponse;
        return contract;
    }

    public override void DiscardToken(bool force = false) => SamlResponse = null;
}

/// <summary>
/// Signs in with a certificate of the platform's certificate store: its key signs the challenge the
/// controller gave with the provider's details.
/// </summary>
public class CertificateProvider(string name) : IdentityProvider(name)
{
    private SignedData? _signedData;

    /// <summary>
    /// The certificate the user chose.
    /// </summary>
    public SecureCertificate? SecureCertificate { get; set; }

    /// <summary>
    /// Signs the challenge of freshly fetched provider details; without a PIN the cached one is used.
    /// </summary>
    /// <exception cref="Exceptions.ErrorMessageException">The PIN is wrong.</exception>
    public void SignChallenge(ProviderNameObject details, string? pin, bool cachePin)
        => _signedData = SecureCertificate!.Sign(details.Challenge ?? "", pin, cachePin);

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = _signedData;
        return contract;
    }

    /// <summary>
    /// A challenge is signed for one sign-in.
    /// </summary>
    public override void DiscardToken(bool force = false) => _signedData = null;
}

public class Credentials(string username, SecureBytes securePassword)
{
    public string Username { get; } = username;

    public SecureBytes SecurePassword { get; } = securePassword;

    public string Password => SecurePassword.ToUnsecureString();
}
