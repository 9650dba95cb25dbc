// PENDING: compile shells until the external-provider branch lands; replaced then.
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    public class OidcProvider(string name) : IdentityProvider(name)
    {
        public bool HasTokens { get; }
        public string? RefreshToken { get; set; }
        public string? Username { get; set; }
        public void UpdateDetails(Components.Controller.Contracts.ProviderNameObject details) { }
    }

    public class OidcRefreshToken
    {
        public string RefreshToken { get; } = "";
        public string Username { get; } = "";
        public static OidcRefreshToken? CreateFromJson(string? json) => null;
    }

    public class CertificateProvider(string name) : IdentityProvider(name)
    {
        public SecureCertificate SecureCertificate { get; } = new();
    }
}

namespace Shared.Client.Tokens
{
    public class SecureCertificate
    {
        public string Id { get; } = "";
        public string? Pin { get; set; }
        public void RemoveCertificatePin() => Pin = null;
    }
}

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory(Action<string, Guid?> sendLink)
    {
        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool flag) => throw new NotSupportedException();
    }

    public abstract class ProviderHandler
    {
        public abstract Task<bool> RenewTokenAsync(Func<Task> onNewInputRequired, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);
        public abstract void CleanUp();
    }

    public abstract class OidcHandler : ProviderHandler
    {
        public abstract void Retry(bool switchUser, Guid? liveAppInstance);
    }
}

namespace Shared.Client.Service
{
    public class SamlTokenContract;
}
