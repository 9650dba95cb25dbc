namespace Shared.Client.Service;

/// <summary>
/// The SAML response an identity provider sent back through the browser.
/// </summary>
public class SamlTokenContract
{
    public string SamlResponse { get; init; } = "";
}
