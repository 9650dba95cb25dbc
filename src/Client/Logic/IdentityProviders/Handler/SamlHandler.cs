using System.Collections.Specialized;
using Shared.Client.Service;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a SAML response through the browser: the provider's sign-in page sends it to the listener,
/// the relay.
/// </summary>
public class SamlHandler : ProviderHandler
{
    private readonly SamlProvider _provider;
    private readonly SamlTokenReceived _onSamlToken;

    public SamlHandler(SamlProvider provider, string listenerHost, Action<string, Guid?> sendLink) : base(listenerHost, sendLink)
    {
        _provider = provider;
        _onSamlToken = token => _provider.SamlResponse = token.SamlResponse;
    }

    /// <summary>
    /// A SAML response cannot be renewed without the user: this always sends the link.
    /// </summary>
    public override Task<bool> RenewTokenAsync(Func<Task> onNewInputRequired, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        StartSignIn(onNewInputRequired, liveAppInstance, switchUser);
        return Task.FromResult(false);
    }

    protected override string CreateLink(bool switchUser) => $"{_provider.LoginUrl}?" + Query(("RelayState", RedirectUri));

    protected override Task<bool> ReceiveAsync(NameValueCollection query)
    {
        if (query["SAMLResponse"] is not { } response)
        {
            return Task.FromResult(false);
        }

        _onSamlToken(new SamlTokenContract { SamlResponse = response });
        return Task.FromResult(true);
    }
}
