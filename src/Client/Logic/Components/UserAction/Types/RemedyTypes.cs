using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a gateway's remedy names: the claim it adds, the provider that checks it, and its name.
/// </summary>
public class RemedyProperties(string claimSuffix, Guid providerId, string name)
{
    public RemedyProperties(string claimSuffix, string providerId, string name)
        : this(claimSuffix, string.IsNullOrEmpty(providerId) ? Guid.Empty : new Guid(providerId), name)
    {
    }

    public string ClaimSuffix { get; } = claimSuffix;

    public Guid ProviderId { get; } = providerId;

    public string Name { get; } = name;

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
}

/// <summary>
/// The answer to a password remedy: a password, a SAML response, an ID token or signed data.
/// </summary>
public class EnterPasswordInfo
{
    public required RemedyProperties RemedyProperties { get; init; }
    public string? Password { get; init; }
    public string? SamlToken { get; init; }
    public string? IdToken { get; init; }
    public SignedData? SignedData { get; init; }

    public override string ToString() => $"RemedyProperties: {RemedyProperties}";
}
