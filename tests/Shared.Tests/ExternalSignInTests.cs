using Platform;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Tests;

[Collection(nameof(ControllerFixture))]
public class ExternalSignInTests(ControllerFixture controller)
{
    private readonly ControllerClient _client = new();
    private readonly List<string> _links = [];

    private T Provider<T>(string name) where T : IdentityProvider
    {
        _client.LoginApi.InitializeController(controller.Url, controller.StandIn.CaFingerprint, name, null, out var provider, out _, out _);
        return Assert.IsType<T>(provider);
    }

    private ProviderHandler Handler(IdentityProvider provider)
        => new ProviderHandlerFactory(_client.Storage, _client.Certificates, "127.0.0.1", (link, _) => _links.Add(link))
            .CreateProviderHandler(provider, false)!;

    /// <summary>
    /// Renews through the browser: the link is followed and the controller takes the provider's token.
    /// </summary>
    private async Task SignInThroughBrowserAsync(IdentityProvider provider)
    {
        var answered = new TaskCompletionSource();
        var handler = Handler(provider);
        Assert.False(await handler.RenewTokenAsync(() => { answered.SetResult(); return Task.CompletedTask; }, null, false, false));
        await ControllerFixture.SignInAtLinkAsync(Assert.Single(_links), "alice", "alice-password");
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        handler.CleanUp();
        await _client.LoginApi.LoginAsync(new LoginData { ControllerUrl = controller.Url, IdentityProvider = provider }, new AuthenticationDisplayMessages());
        Assert.Equal("alice", _client.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task Oidc_SignsInThroughTheBrowserThenFromTheStoredRefreshToken()
    {
        var provider = Provider<OidcProvider>("oidc");
        await SignInThroughBrowserAsync(provider);
        var stored = OidcRefreshToken.CreateFromJson(_client.Storage.FetchOidcRefreshToken("oidc"))!;
        Assert.Equal("alice", stored.Username);

        // A later sign-in, as the login handler prepares it, renews from the stored refresh token without the browser.
        var next = Provider<OidcProvider>("oidc");
        next.RefreshToken = stored.RefreshToken;
        Assert.True(await Handler(next).RenewTokenAsync(() => throw new InvalidOperationException(), null, false, false));
        Assert.True(next.HasTokens);
        Assert.Single(_links);
        Assert.NotEqual(stored.RefreshToken, OidcRefreshToken.CreateFromJson(_client.Storage.FetchOidcRefreshToken("oidc"))!.RefreshToken);
    }

    [Fact]
    public async Task Saml_SignsInThroughTheBrowser()
    {
        await SignInThroughBrowserAsync(Provider<SamlProvider>("saml"));
    }

    [Fact]
    public async Task Certificate_SignsTheControllersChallengeWithTheRightPin()
    {
        var provider = Provider<CertificateProvider>("certificates");
        var store = new FileCertificateStore(controller.CertificateFolder);
        provider.SecureCertificate = new SecureCertificate(store, Assert.Single(store.ListCertificates()));
        var details = await _client.LoginApi.GetProviderDetailsAsync("certificates");

        var wrongPin = Assert.Throws<ErrorMessageException>(() => provider.SignChallenge(details, "wrong-pin", false));
        Assert.Equal(DisplayMessages.CertificateFailed, wrongPin.Message);

        provider.SignChallenge(details, "alice-pin", false);
        await _client.LoginApi.LoginAsync(new LoginData { ControllerUrl = controller.Url, IdentityProvider = provider }, new AuthenticationDisplayMessages());
        Assert.Equal("alice", _client.Tokens.ClaimsToken!.Info.Username);
    }
}
