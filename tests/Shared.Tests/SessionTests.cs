/*
 * Drives the session logic inside the test process rather than through the service executable.
 * Each test starts one or more ControllerStandIn apps from the controller.json in the test output,
 * cut down to its first site and adjusted per test, plus one VPN driver that all of them share.
 * The nested Service joins the setup, status and session-collection logic over a private folder.
 * It advances them by calling ProcessAsync with a simulated clock, so timeouts counted in minutes
 * pass within a few rounds. The tests cover suspend, resume, logout and idle sign-out; a forced
 * profile group with fallback and return; claims token renewal; and suspension on a trusted DNS
 * suffix, together with the contents of the log package.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Controller;
using Platform;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Vpnd;

namespace Shared.Tests;

public sealed class SessionTests : IAsyncLifetime
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Every started controller is kept here, including one stopped during a test, so that
    /// DisposeAsync can dispose each of them.
    /// </summary>
    private readonly List<ControllerStandIn> _controllers = [];
    private VpnDriverStandIn? _vpnd;

    /// <summary>
    /// Nothing starts up front; StartControllerAsync starts the controllers, and the driver with
    /// the first one, as each test needs them.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var controller in _controllers)
        {
            await controller.App.DisposeAsync();
        }

        _vpnd?.Dispose();
    }

    [Fact]
    public async Task Alice_SignsInSuspendsResumesAndLogsOut_ThenIsSignedOutWhenIdle()
    {
        var controller = await StartControllerAsync(ControllerFixture.FreePort(), config =>
        {
            // With a one-minute inactivity limit, the 61 idle seconds written later are just over
            // the limit.
            config["inactivityTimeoutMinutes"] = 1;
            // Points the controller at the update package copied to the test output, so sign-in
            // finds a client update.
            config["clientUpdate"] = Path.Combine(AppContext.BaseDirectory, "client-update.pkg");
        });
        var service = CreateService();
        await service.Setup.AddProfileFromUrlAsync(controller.ProfileUrl);
        await service.SignInAsync("alice", "alice-password");
        // Only Site A can connect because StartControllerAsync keeps only the first site of the
        // configuration.
        Assert.Equal("Site A", Assert.Single(service.Status.SessionDetailsHandler.SessionDetails.Sites, site => site.Connected).Name);
        // The update downloaded during sign-in waits for the session's user actions.
        await service.RunUntilAsync(() => service.Action<NewClientUpdateAction>() != null);

        await service.Status.SuspendAsync();
        Assert.True(service.Status.Suspended);
        service.Status.Resume();
        await service.RunUntilAsync(() => service.Status.ConnectionStatus == ConnectionStatus.Connected);

        // After logout the controller records this user in LoggedOut, and a new credentials prompt
        // becomes pending.
        service.Status.Logout(true);
        await service.RunUntilAsync(() => service.Status.ConnectionStatus == ConnectionStatus.Idle && service.Action<CredentialsLoginAction>() != null);
        Assert.Equal(new[] { "alice" }, controller.LoggedOut);

        await service.SignInAsync("alice", "alice-password");
        // Exactly one password-expiration action is pending after this second sign-in.
        Assert.Single(service.Status.GetPendingConsumerActions().OfType<PasswordExpirationAction>());
        // The test expects this value in the service folder to be taken as idle time. At 61 s it
        // passes the one-minute limit, so the session must end with the SignOutAfterIdle message
        // on the login prompt.
        await File.WriteAllTextAsync(Path.Combine(service.Folder, "idle-seconds"), "61");
        await service.RunUntilAsync(() => service.Action<CredentialsLoginAction>()?.ErrorMessage is { } error &&
                                          error.Message == I18NHelper.Localize("Warning.SignOutAfterIdle"));
        Assert.Equal(ConnectionStatus.Idle, service.Status.ConnectionStatus);
    }

    [Fact]
    public async Task ForcedProfileConfiguration_AddsAGroupThatFallsOverAndOffersTheWayBack()
    {
        // Both ports are chosen up front because the first controller's configuration must hold
        // its own URL and the second controller's URL before it starts.
        var (firstPort, secondPort) = (ControllerFixture.FreePort(), ControllerFixture.FreePort());
        var second = await StartControllerAsync(secondPort, _ => { });
        void Configure(JsonObject config) => config["profileSettings"] = new JsonObject
        {
            ["controlledByAdmin"] = true, ["force"] = true, ["version"] = 1,
            ["profiles"] = new JsonArray(
                new JsonObject { ["name"] = "First", ["url"] = second.ProfileUrl.Replace($":{secondPort}/", $":{firstPort}/") },
                new JsonObject { ["name"] = "Second", ["url"] = second.ProfileUrl })
        };
        // Only the first controller serves the forced profile settings; the second runs with the
        // base configuration.
        var first = await StartControllerAsync(firstPort, Configure);
        var service = CreateService();
        await service.Setup.AddProfileFromUrlAsync(first.ProfileUrl);
        await service.SignInAsync("alice", "alice-password");
        // No update action is left pending: the forced configuration takes effect during sign-in,
        // adding both profiles.
        Assert.Null(service.Action<ProfileConfigurationUpdateAction>());
        var group = service.Sessions.Profiles.Where(profile => profile.Grouping != null).ToList();
        Assert.Equal(new[] { "First", "Second" }, group.Select(profile => profile.Name));
        // Both profiles share one Grouping value, which makes them a single group.
        Assert.Single(group.Select(profile => profile.Grouping).Distinct());

        // Kept so the ended session can be inspected after fallback has replaced it.
        var signedIn = service.Sessions.CurrentSessionLogic!;
        await first.App.StopAsync();
        await service.Setup.SetProfileAsync("First");
        // With the first controller stopped, selecting First must fall over to Second within the
        // rounds.
        await service.RunUntilAsync(() => service.Sessions.CurrentSessionLogic?.Profile.Name == "Second");
        // The signed-in session ended with its apps and user actions.
        Assert.Null(signedIn.ActionCenter.AppShortcutStore);
        Assert.Empty(signedIn.ActionCenter.GetPendingConsumerActions());
        Assert.True(service.Status.IsSessionFallback());

        // A new controller on the first port, with the same forced configuration, makes the first
        // profile reachable again.
        await StartControllerAsync(firstPort, Configure);
        // Each round moves the simulated clock 30 s, so a longer retry interval passes in a few
        // rounds.
        await service.RunUntilAsync(() => service.Action<ReconnectFallbackProfileAction>() != null, 30);
        var reconnect = service.Action<ReconnectFallbackProfileAction>()!;
        // Accepting the offer takes the session back to the First profile.
        reconnect.Accepted = true;
        reconnect.Respond();
        await service.RunUntilAsync(() => service.Sessions.CurrentSessionLogic?.Profile.Name == "First");
    }

    [Fact]
    public async Task ExpiringClaimsToken_RaisesTheRenewalAction_WhoseAnswerRenewsItWithoutDroppingSites()
    {
        // 0.25 minutes gives a 15-second claims token, so renewal is due within a few one-second
        // rounds.
        var controller = await StartControllerAsync(ControllerFixture.FreePort(), config => config["claimsTokenMinutes"] = 0.25);
        var service = CreateService();
        await service.Setup.AddProfileFromUrlAsync(controller.ProfileUrl);
        await service.SignInAsync("alice", "alice-password");
        var expires = service.Status.SessionDetailsHandler.SessionDetails.ClaimsTokenExpires;

        // 200 ms of real time pass between rounds instead of 50, while the simulated clock still
        // moves 1 s per round.
        await service.RunUntilAsync(() => service.Action<TokenRenewalAction>() != null, delay: 200);
        var renewal = service.Action<TokenRenewalAction>()!;
        Assert.Equal("renewCredentials", renewal.Type);
        renewal.Password = "alice-password";
        renewal.Respond();
        await service.RunUntilAsync(() => service.Action<TokenRenewalAction>() == null);
        // A different expiry time shows that the token was replaced, and the status stays
        // Connected throughout.
        Assert.NotEqual(expires, service.Status.SessionDetailsHandler.SessionDetails.ClaimsTokenExpires);
        Assert.Equal(ConnectionStatus.Connected, service.Status.ConnectionStatus);
    }

    [Fact]
    public async Task TrustedDnsSuffix_SuspendsTheSession_AndTheLogPackageHoldsTheLog()
    {
        // The controller trusts the corp.example suffix and the service's resolv.conf lists it as
        // a search domain, so the session is suspended by policy after sign-in.
        var controller = await StartControllerAsync(ControllerFixture.FreePort(), config => config["trustedNetworkCheckDnsSuffix"] = "corp.example");
        var service = CreateService();
        await File.WriteAllTextAsync(Path.Combine(service.Folder, "resolv.conf"), "search corp.example\n");
        // Log.LogFolder is static, so it is reset in finally to keep later tests from writing logs
        // into this test's folder.
        Log.LogFolder = service.Folder;
        try
        {
            await service.Setup.AddProfileFromUrlAsync(controller.ProfileUrl);
            // Passing false makes SignInAsync stop waiting at Connecting or at suspension instead
            // of requiring Connected.
            await service.SignInAsync("alice", "alice-password", false);
            await service.RunUntilAsync(() => service.Status.Suspended);
            Assert.True(service.Status.SessionDetailsHandler.SessionDetails.SuspendedByPolicy);

            using var package = ZipFile.OpenRead((await service.Status.SaveLogsAsync())!);
            // The entry names are sorted before comparison, so the order inside the zip does not
            // matter.
            Assert.Equal(["app-shortcuts.json", "entitlements.json", Log.LogFileName], package.Entries.Select(entry => entry.Name).Order());
        }
        finally
        {
            Log.LogFolder = null;
        }
    }

    /// <summary>
    /// A controller stand-in with Site A only, its data beside the other controllers' so that they
    /// share their CA and signing key, and the VPN driver stand-in trusting them.
    /// </summary>
    private async Task<ControllerStandIn> StartControllerAsync(int port, Action<JsonObject> configure)
    {
        // The base configuration is read again on each call, so changes made for one controller do
        // not carry over to the next.
        var config = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "controller.json")))!.AsObject();
        // The sites array is replaced with a copy of its first element; DeepClone is needed
        // because a JsonNode can have only one parent.
        config["sites"] = new JsonArray(config["sites"]![0]!.DeepClone());
        configure(config);
        var path = Path.Combine(_controllerData, $"controller-{port}.json");
        await File.WriteAllTextAsync(path, config.ToJsonString());
        var controller = ControllerStandIn.Create(["--port", port.ToString(), "--data", _controllerData, "--config", path]);
        _controllers.Add(controller);
        await controller.App.StartAsync();
        // The CA file is written and the driver started only for the first controller; later
        // controllers reuse the CA and the signing-public.pem in the shared data folder.
        if (_vpnd == null)
        {
            await File.WriteAllTextAsync(Path.Combine(_controllerData, "ca.crt"), controller.CaCertificatePem);
            _vpnd = VpnDriverStandIn.Start(["--port", ControllerFixture.FreePort().ToString(),
                "--controller-ca", Path.Combine(_controllerData, "ca.crt"), "--token-key", Path.Combine(_controllerData, "signing-public.pem")]);
        }

        return controller;
    }

    private Service CreateService() => new(new VpnDriverAddress("127.0.0.1", _vpnd!.Port));

    /// <summary>
    /// The service's session pieces joined as the program joins them, with a data folder of their
    /// own; rounds are processed with a clock that runs faster.
    /// </summary>
    private sealed class Service
    {
        /// <summary>
        /// The simulated clock handed to ProcessAsync. It starts from the real time since start and
        /// moves only through RunUntilAsync.
        /// </summary>
        private Time _time = Time.GetTimeInSecondsSinceStart();

        public Service(VpnDriverAddress driver)
        {
            var settings = new FileSettingsManager(Folder);
            var storage = new FileSecureStorage(Folder);
            var systemInformation = new SystemInformation(Path.Combine(Folder, "resolv.conf"));
            var setup = new Client.Logic.Components.Setup.Setup();
            var appSettings = new AppSettings(ClientType.Desktop, setup);
            Sessions = new SessionCollection(setup);
            Setup = new SetupLogic(setup, Sessions, settings, storage, systemInformation, 10);
            var versions = new VersionUpdateLogic(storage, new UpdateInstaller(Folder), Folder, 10);
            var logs = new LogPackageHandler();
            Status = new StatusProvider(Setup, logs, settings, storage, systemInformation, versions, appSettings, Sessions);
            Logic = new SessionCollectionLogic(Sessions, Status, new AppConfiguration(settings, storage, new PlatformTools(Folder)),
                appSettings, versions, systemInformation, logs, null, null, driver, "127.0.0.1", 10, 600);
        }

        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        public SessionCollection Sessions { get; }

        public SetupLogic Setup { get; }

        public StatusProvider Status { get; }

        public SessionCollectionLogic Logic { get; }

        /// <summary>
        /// Returns the first pending consumer action of type T, or null if there is none.
        /// </summary>
        public T? Action<T>() where T : class => Status.GetPendingConsumerActions().OfType<T>().FirstOrDefault();

        /// <summary>
        /// Each round moves the clock by secondsPerRound, runs one ProcessAsync pass, then waits
        /// delay ms of real time. With the defaults, 200 rounds cover 200 simulated seconds in
        /// about 10 s of real time.
        /// </summary>
        public async Task RunUntilAsync(Func<bool> done, int secondsPerRound = 1, int delay = 50)
        {
            for (var round = 0; round < 200 && !done(); round++)
            {
                _time += (TimePassed)secondsPerRound;
                await Logic.ProcessAsync(_time);
                await Task.Delay(delay);
            }

            // The final assert turns a loop that ran out of rounds into a test failure.
            Assert.True(done());
        }

        public async Task SignInAsync(string username, string password, bool connected = true)
        {
            // The credentials prompt appears only after some processing rounds, so the method
            // waits for it before filling it in.
            await RunUntilAsync(() => Action<CredentialsLoginAction>() != null);
            var login = Action<CredentialsLoginAction>()!;
            login.Username = username;
            login.Password = new SecureBytes(Encoding.UTF8.GetBytes(password));
            await login.SubmitWithProcessingAsync();
            // When connected is false, either Connecting or a suspended status ends the wait,
            // which covers sessions that a policy suspends.
            await RunUntilAsync(() => Status.ConnectionStatus == (connected ? ConnectionStatus.Connected : ConnectionStatus.Connecting)
                                      || !connected && Status.Suspended);
        }
    }
}
