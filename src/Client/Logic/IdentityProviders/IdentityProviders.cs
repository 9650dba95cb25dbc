using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of the controller; it builds the body of a sign-in.
/// </summary>
public abstract class IdentityProvider(string name)
{
    public string Name { get; } = name;

    /// <summary>
    /// Renewing a claims token needs the user.
    /// </summary>
    public virtual bool RequireUiAction => true;

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract) => contract.Type switch
    {
        "Credentials" => new CredentialProvider(contract.Name),
        "Saml" => new SamlProvider(contract.Name),
        _ => throw new ArgumentException($"Identity provider type '{contract.Type}' is not supported.")
    };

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
    public string? SamlResponse { get; set; }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = SamlResponse;
        return contract;
    }

    public override void DiscardToken(bool force = false) => SamlResponse = null;
}

public class Credentials(string username, SecureBytes securePassword)
{
    public string Username { get; } = username;

    public SecureBytes SecurePassword { get; } = securePassword;

    public string Password => SecurePassword.ToUnsecureString();
}
