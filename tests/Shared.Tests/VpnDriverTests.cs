using Shared.Client.Vpn;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Cryptography;
using Shared.Service;
using Platform;
using Vpnd;

namespace Shared.Tests;

[Collection(nameof(ControllerFixture))]
public sealed class VpnDriverTests(ControllerFixture controller) : IDisposable
{
    /// <summary>
    /// Holds the CA and key files the driver reads, and serves as the update folder in
    /// StartSessionAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Chosen once per test, so a restarted driver listens where VpnDriverCommunication still
    /// connects.
    /// </summary>
    private readonly int _port = ControllerFixture.FreePort();
    private VpnDriverStandIn? _vpnd;
    private VpnDriverLogic? _logic;
    /// <summary>
    /// Set only by StartSessionAsync; while null, ProcessUntil runs the driver logic alone.
    /// </summary>
    private Func<Task>? _sessionRound;

    public void Dispose()
    {
        // Either may be null when a test never started the driver or built the logic.
        _logic?.Dispose();
        _vpnd?.Dispose();
    }

    /// <summary>
    /// Defaults to the controller's CA; the bad-certificate test passes a different CA here.
    /// </summary>
    private void StartVpnd(string? caCertificatePem = null)
    {
        File.WriteAllText(Path.Combine(_folder, "ca.crt"), caCertificatePem ?? controller.StandIn.CaCertificatePem);
        File.WriteAllText(Path.Combine(_folder, "signing-public.pem"), controller.SigningPublicKey);
        _vpnd = VpnDriverStandIn.Start(["--port", _port.ToString(), "--controller-ca", Path.Combine(_folder, "ca.crt"),
            "--token-key", Path.Combine(_folder, "signing-public.pem")]);
    }

    /// <summary>
    /// Alice signed in, her sites handed to the driver as the service joins the pieces.
    /// </summary>
    private async Task<LoginData> SignInAliceAsync(ControllerClient client)
    {
        // Logs in without any prompt: the credentials are set on the provider, which is cast on
        // the assumption that "local" is a credential provider, and LoginAsync fills
        // client.Tokens.
        client.LoginApi.InitializeController(controller.Url, controller.StandIn.CaFingerprint, "local", null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials("alice", new SecureBytes("alice-password"u8.ToArray()));
        var loginData = new LoginData { ControllerUrl = controller.Url, IdentityProvider = provider };
        await client.LoginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
        return loginData;
    }

    private async Task<(ControllerClient Client, SiteStatusProvider Sites, VpnDriverCommunication Driver)> ConnectAliceAsync()
    {
        var client = new ControllerClient();
        await SignInAliceAsync(client);
        var sites = new SiteStatusProvider(client.Tokens, client.Certificates);
        var driver = new VpnDriverCommunication(new TcpTextCommunicationFactory("127.0.0.1", _port));
        _logic = new VpnDriverLogic(driver, new RetryTimer(1), sites, client.Certificates);
        // The site config is built from the tokens only after the driver logic that holds sites
        // exists.
        sites.UpdateSiteConfig();
        return (client, sites, driver);
    }

    /// <summary>
    /// Alice's signed-in session as the connected-logic factory joins it; each processing round runs
    /// its logics as the session does, the controller logic's part (new entitlement tokens when they
    /// are expiring) done here.
    /// </summary>
    private async Task<(SiteStatusProvider Sites, ActionCenter Actions)> StartSessionAsync()
    {
        StartVpnd();
        var client = new ControllerClient();
        var loginData = await SignInAliceAsync(client);
        var actions = new ActionCenter();
        var factory = new ConnectedLogicFactory(actions, client.Tokens, client.Certificates, client.DeviceClaims, client.Api,
            new ProviderHandlerFactory(client.Storage, client.Certificates, "127.0.0.1", actions.SendSamlLink),
            new AppSettings(ClientType.Connector, new Setup()), null!, new SystemInformation(),
            new VersionUpdateLogic(client.Storage, null!, _folder, 10), new LogPackageHandler(), null, null, new VpnDriverAddress("127.0.0.1", _port), 60);
        // Site provider, driver logic, user actions, site logic and app logic come from one
        // factory in dependency order, each taking what the previous calls returned.
        var sites = factory.CreateSiteStatusProvider(loginData);
        _logic = factory.CreateVpnDriverLogic(sites);
        var userActions = factory.CreateUserActionLifeCycleLogic(loginData);
        var sitesLogic = factory.CreateSitesLogic(client.Tokens, userActions, sites);
        var apps = factory.CreateClientAppLogic(client.Tokens, sitesLogic, userActions);
        // Parses the site entitlements before the first round, which is where the app shortcuts
        // the session test checks come from.
        apps.ParseEntitlementToken(client.Tokens.AuthorizationData!.SiteEntitlements);
        sites.UpdateSiteConfig();
        // One session round in order: pending user actions, then a token refresh when the
        // entitlement tokens report Expiring, then site sync with the change flag and statuses
        // read together, then the app logic.
        _sessionRound = async () =>
        {
            await userActions.ProcessAsync();
            if (client.Tokens.EntitlementTokensValidity == TokenValidity.Expiring)
            {
                await client.Api.UpdateEntitlementTokensAsync();
            }

            var changed = sites.GetSitesOnChange(out var statuses);
            await sitesLogic.SynchronizeSitesAsync(statuses, changed, Time.GetTimeInSecondsSinceStart());
            await apps.ProcessAsync();
        };
        return (sites, actions);
    }

    private async Task ProcessUntil(Func<bool> done)
    {
        // Up to 200 rounds of 100 ms, about twenty seconds. The condition is checked before each
        // round, so one already true runs no round, and the final assert fails the test if it is
        // still false.
        for (var i = 0; i < 200 && !done(); i++)
        {
            // Driver logic runs before the session round, so that round's site sync reads what the
            // driver logic just updated.
            _logic!.Process(Time.GetTimeInSecondsSinceStart());
            await (_sessionRound?.Invoke() ?? Task.CompletedTask);
            await Task.Delay(100);
        }

        Assert.True(done());
    }

    /// <summary>
    /// A missing site or null access reads as an empty list, so list patterns such as is ["web"]
    /// work in any state.
    /// </summary>
    private static List<string> Access(SiteStatusProvider sites, string site) => sites.Sites?.Statuses.GetValueOrDefault(site)?.Access ?? [];

    /// <summary>
    /// SingleOrDefault throws if two actions of the type are pending, so a duplicate fails the
    /// test.
    /// </summary>
    private static T? Pending<T>(ActionCenter actions) => actions.GetPendingConsumerActions().OfType<T>().SingleOrDefault();

    /// <summary>
    /// ip defaults to null, so a check without it also demands the status carry no address, as for
    /// disconnected.
    /// </summary>
    private static bool Shows(SiteStatusProvider sites, string site, string status, string? ip = null)
        => sites.Sites?.Statuses.GetValueOrDefault(site) is { } siteStatus && siteStatus.Status == status && siteStatus.Ip == ip;

    private static async Task<AsyncRequestResult<bool>> LoginAsync(ControllerClient client, VpnDriverCommunication driver, string site,
        IControlChannelRemedyEvents receiver)
    {
        // The channel runs through the driver to the named site, and receiver answers the remedy
        // calls the gateway sends back.
        var rpc = CommunicationHelper.CreateJsonRpc(new VpnDriverControlChannel(driver, site), new ControlChannelClientRpcService(receiver));
        var channel = new ControlChannelClient(rpc, 1, site);
        rpc.StartListening();
        // Single requires exactly one of alice's entitlement tokens for the site; the login is
        // then awaited for at most ten seconds.
        var token = client.Tokens.AuthorizationData!.Tokens.Single(token => token.SiteInfo.Name == site);
        return await channel.BeginLogin(client.Tokens.ClaimsToken!, new DeviceClaimsToken(), token).Completion.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AlicesSites_DeployConnectedAndTheControlChannelLogsIn()
    {
        StartVpnd();
        var (client, sites, driver) = await ConnectAliceAsync();
        // Both sites must be connected with their allocated addresses before a channel is opened
        // through the driver.
        await ProcessUntil(() => Shows(sites, "Site A", "connected", "10.100.0.10") && Shows(sites, "Site B", "connected", "10.200.0.10"));

        var login = await LoginAsync(client, driver, "Site A", new RemedyRecorder());
        // If the login fails, the error message becomes the assertion text.
        Assert.True(login.Result, login.Error?.Message);
        await ProcessUntil(() => sites.Sites!.Statuses["Site A"].Access is ["web"]);
    }

    [Fact]
    public async Task AlicesSession_ChannelsLogIn_AndAnsweredRemediesGiveAccess()
    {
        var (sites, actions) = await StartSessionAsync();
        // Waits until the session's own channel login gave Site A web access and both a notice and
        // an MFA action are pending.
        await ProcessUntil(() => Access(sites, "Site A") is ["web"] && Pending<DisplayMessageAction>(actions) != null && Pending<MfaAction>(actions) != null);
        Assert.Equal(["Wiki", "Desktop"], actions.AppShortcutStore!.Shortcuts.Select(app => app.Name));

        Pending<DisplayMessageAction>(actions)!.Respond();
        // Answering the notice adds notice access to Site A and removes the action.
        await ProcessUntil(() => Access(sites, "Site A") is ["web", "notice"]);
        Assert.Null(Pending<DisplayMessageAction>(actions));

        var mfa = Pending<MfaAction>(actions)!;
        // Site B has no access until MFA is answered; the first answer ends in an error while the
        // same action stays pending for another try.
        Assert.Empty(Access(sites, "Site B"));
        mfa.Otp = "000000";
        mfa.Respond();
        await ProcessUntil(() => mfa.ErrorMessage != null);
        Assert.Same(mfa, Pending<MfaAction>(actions));
        // The second answer is the current TOTP for the secret the action carries.
        mfa.Otp = ControllerFixture.Totp(mfa.Secret!);
        mfa.Respond();
        await ProcessUntil(() => Access(sites, "Site B") is ["intranet"]);
        Assert.Null(Pending<MfaAction>(actions));
    }

    [Fact]
    public async Task ControlChannelRequest_UnansweredByTheGateway_IsCancelledAtTheTimeout()
    {
        // An in-memory stream pair stands in for the driver: the gateway side serves
        // SilentGateway, and the client side exposes no methods.
        var (clientSide, gatewaySide) = Nerdbank.Streams.FullDuplexStream.CreatePair();
        using var gateway = CommunicationHelper.CreateJsonRpc(gatewaySide, new SilentGateway());
        gateway.StartListening();
        using var rpc = CommunicationHelper.CreateJsonRpc(clientSide, new object());
        var channel = new ControlChannelClient(rpc, 1, "Site A");
        rpc.StartListening();

        // The silent gateway never reads the null arguments because it takes the contract as a raw
        // JsonElement. The 45-second wait only bounds the test, and a false result shows the
        // channel itself gave up on the request.
        var result = await channel.BeginUpdateTokens(null!, null!, null!).Completion.WaitAsync(TimeSpan.FromSeconds(45));
        Assert.False(result.Result);
    }

    [Fact]
    public async Task SiteCondition_WithoutItsClaim_SendsTheConfiguredRemedy()
    {
        StartVpnd();
        var (client, sites, driver) = await ConnectAliceAsync();
        await ProcessUntil(() => Shows(sites, "Site B", "connected", "10.200.0.10"));

        // The recorder keeps only the first gateway request: it must be an OTP remedy for the mfa
        // claim from the configured provider, and Site B gets no access while it goes unanswered.
        var recorder = new RemedyRecorder();
        Assert.True((await LoginAsync(client, driver, "Site B", recorder)).Result);
        var otp = Assert.IsType<RemedyOtp>(await recorder.Received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("mfa", otp.RemedyProperties.ClaimSuffix);
        Assert.Equal(Guid.Parse("2b9e7c3d-5a41-4f8e-b6d2-9c0a1e4f7b02"), otp.RemedyProperties.ProviderId);
        Assert.Empty(sites.Sites!.Statuses["Site B"].Access ?? []);
    }

    [Fact]
    public async Task DriverRestart_ReconnectsAndRedeploys()
    {
        StartVpnd();
        var (_, sites, _) = await ConnectAliceAsync();
        await ProcessUntil(() => Shows(sites, "Site A", "connected", "10.100.0.10"));

        _vpnd!.Dispose();
        await ProcessUntil(() => Shows(sites, "Site A", "disconnected"));
        StartVpnd();
        await ProcessUntil(() => Shows(sites, "Site A", "connected", "10.100.0.10"));
    }

    [Fact]
    public async Task BadClientCertificate_AsksForANewVpnCertificate()
    {
        // A throwaway self-signed CA valid from yesterday to tomorrow replaces the controller's CA
        // in the driver's trust file.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var otherCa = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        StartVpnd(otherCa.ExportCertificatePem());

        var (client, sites, _) = await ConnectAliceAsync();
        // The logic must flag a forced VPN certificate update, and no site status is ever
        // produced.
        await ProcessUntil(() => client.Certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert);
        Assert.Null(sites.Sites);
    }

    [Fact]
    public void SiteParser_TakesGatewaysRoutesAndAddresses()
    {
        var token = new EntitlementToken
        {
            SiteInfo = new SiteInfo
            {
                Name = "Site B", Routes = ["10.0.1.0/24", "10.0.2.0/24"],
                Gateways = [new GatewayInfo { Name = "gw2", Host = "h2", VpnProtocol = "Tls", Weight = 100 }, new GatewayInfo { Name = "gw3", Host = "h3", VpnProtocol = "Dtls", Weight = 50 }],
            },
            TokenInfo = new TokenInfo { AllocatedIpv4 = "10.200.0.10" },
        };

        var site = SiteParser.CreateSite(token, new SpaConfigWithMode(new SpaConfig()));

        // Protocols come out lower-case, no routes are excluded, and a default SpaConfig gives
        // mode none.
        Assert.Equal(["gw2/tls/100", "gw3/dtls/50"], site.Gateways.Select(gateway => $"{gateway.Name}/{gateway.VpnProtocol}/{gateway.Weight}"));
        Assert.Equal(token.SiteInfo.Routes, site.Routes);
        Assert.Empty(site.ExcludedRoutes);
        Assert.Equal("10.200.0.10", site.AllocatedIpv4);
        Assert.Equal("none", site.SpaConfigWithMode.Mode);
    }

    /// <summary>
    /// A gateway that answers a request only when it is cancelled.
    /// </summary>
    private sealed class SilentGateway
    {
        [StreamJsonRpc.JsonRpcMethod("update-tokens", UseSingleObjectParameterDeserialization = true)]
        public async Task<bool> UpdateTokensAsync(System.Text.Json.JsonElement contract, CancellationToken cancellation)
        {
            // An infinite delay ends only through the token by throwing
            // OperationCanceledException, so the true below is never returned.
            await Task.Delay(Timeout.Infinite, cancellation);
            return true;
        }
    }

    /// <summary>
    /// Records the first request a gateway sends.
    /// </summary>
    private sealed class RemedyRecorder : IControlChannelRemedyEvents
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running inline on the RPC
        /// handler's thread that calls TrySetResult.
        /// </summary>
        public TaskCompletionSource<object> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private Task Record(object request)
        {
            // TrySetResult ignores later requests, so only the first is kept.
            Received.TrySetResult(request);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The void handlers discard the completed task Record returns.
        /// </summary>
        public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay) => Record(gatewayConfigRelay);
        public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy) => Record(remedy);
        public Task HandleOtpAsync(RemedyOtp remedy) => Record(remedy);
        public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy) => Record(remedy);
        public Task HandleReasonAsync(RemedyReason remedy) => Record(remedy);
        public void HandleTokenRenewal(TokenRenewal tokenRenewal) => Record(tokenRenewal);
        public void HandleTokenRevocation(TokenRevocation tokenRevocation) => Record(tokenRevocation);
        public void HandleSessionRemoved(SessionRemoved sessionRemoved) => Record(sessionRemoved);
        public void HandleAppUpdate(AppsContract apps) => Record(apps);
        public void HandleSendLogs(string id, string hostname) => Record(id);
    }
}
