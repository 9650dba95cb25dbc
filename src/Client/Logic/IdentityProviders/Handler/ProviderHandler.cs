using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Signs in at an external identity provider through the user's browser: the UI gets a sign-in
/// link, and the browser brings the provider's answer to a listener on the loopback address.
/// </summary>
public abstract class ProviderHandler(string listenerHost, Action<string, Guid?> sendLink)
{
    private HttpListener? _listener;

    /// <summary>
    /// The listener's address, where the provider sends the browser back.
    /// </summary>
    protected string RedirectUri { get; private set; } = "";

    /// <summary>
    /// True when the token was renewed without the user. False when the sign-in link was sent
    /// instead: onNewInputRequired runs once the provider's answer is in.
    /// </summary>
    public abstract Task<bool> RenewTokenAsync(Func<Task> onNewInputRequired, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    public void CleanUp()
    {
        _listener?.Close();
        _listener = null;
    }

    protected abstract string CreateLink(bool switchUser);

    /// <summary>
    /// Takes the query of a request to the listener; false when it is not the provider's answer.
    /// </summary>
    protected abstract Task<bool> ReceiveAsync(NameValueCollection query);

    protected void StartSignIn(Func<Task> onNewInputRequired, Guid? liveAppInstance, bool switchUser)
    {
        CleanUp();
        var socket = new TcpListener(IPAddress.Parse(listenerHost), 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();

        RedirectUri = $"http://{listenerHost}:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(RedirectUri);
        listener.Start();
        _listener = listener;
        _ = ListenAsync(listener, onNewInputRequired);
        SendLink(switchUser, liveAppInstance);
    }

    /// <exception cref="ErrorMessageException">No sign-in is waiting for the provider's answer.</exception>
    protected void SendLink(bool switchUser, Guid? liveAppInstance)
    {
        if (_listener == null)
        {
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }

        Log.Info("Sending the sign-in link to the UI.");
        sendLink(CreateLink(switchUser), liveAppInstance);
    }

    protected static string Query(params (string Name, string? Value)[] parameters)
        => string.Join("&", parameters.Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value ?? "")}"));

    private async Task ListenAsync(HttpListener listener, Func<Task> onNewInputRequired)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            bool answered;
            try
            {
                answered = await ReceiveAsync(context.Request.QueryString).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A failed answer still ends this sign-in; the caller finds no token.
                Log.Warn($"Taking the provider's answer failed: {e.Message}");
                answered = true;
            }

            var page = Encoding.UTF8.GetBytes(answered
                ? "The sign-in answer reached the client. You can close this window."
                : "This is not a sign-in answer.");
            context.Response.StatusCode = answered ? 200 : 400;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page).ConfigureAwait(false);
            context.Response.Close();
            if (answered)
            {
                CleanUp();
                try
                {
                    await onNewInputRequired().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error($"Handling the sign-in answer failed: {e}");
                }

                return;
            }
        }
    }
}

/// <summary>
/// Creates the handler of a provider that signs in through the browser.
/// </summary>
/// <param name="listenerHost">The loopback address the listener binds.</param>
/// <param name="sendLink">Hands a sign-in link to the UI (of the given app instance, or any).</param>
public class ProviderHandlerFactory(ISecureStorage secureStorage, ICertificateProvider certificateProvider,
    string listenerHost, Action<string, Guid?> sendLink)
{
    private HttpClient? _httpClient;

    /// <param name="freshSignIn">The user must sign in anew at the provider: a refresh token is not used.</param>
    /// <returns>Null for a provider that does not sign in through the browser.</returns>
    public ProviderHandler? CreateProviderHandler(IdentityProvider provider, bool freshSignIn) => provider switch
    {
        OidcProvider oidc => new OidcHandler(oidc, secureStorage, HttpClient, freshSignIn, listenerHost, sendLink),
        SamlProvider saml => new SamlHandler(saml, listenerHost, sendLink),
        _ => null
    };

    private HttpClient HttpClient => _httpClient ??= new HttpClient(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, errors) => IsTrusted(certificate, errors)
    });

    /// <summary>
    /// The provider's server is trusted by the system or, like the controller, by the profile's CA.
    /// </summary>
    private bool IsTrusted(X509Certificate2? certificate, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        var caCertificate = certificateProvider.CaCertificate;
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate == null || string.IsNullOrEmpty(caCertificate))
        {
            return false;
        }

        using var ca = X509Certificate2.CreateFromPem(caCertificate);
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(certificate);
    }
}
