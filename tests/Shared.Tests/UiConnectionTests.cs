/*
 * Starts the UI socket listener for a web-type client and calls setAutoStart over JSON-RPC as a UI
 * would. The call must come back as error -10 "Not allowed", and AutoStart must stay false. Setup,
 * storage, settings and sessions are built from one temp folder and one Setup.
 */
using System.Net;
using System.Net.Sockets;
using Platform;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Ssl.Server;
using StreamJsonRpc;

namespace Shared.Tests;

public class UiConnectionTests
{
    [Fact]
    public async Task WebClient_CallNotAllowedOnWeb_GetsNotAllowedAndChangesNothing()
    {
        var setup = new Setup();
        var appSettings = new AppSettings(ClientType.Web, setup);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var storage = new FileSecureStorage(folder);
        var sessions = new SessionCollection(setup);
        // Only what the path reaches is real: the guard stops the call before any setting is stored.
        var statusProvider = new StatusProvider(new SetupLogic(setup, sessions, new FileSettingsManager(folder), storage, null!, 10),
            new LogPackageHandler(), null!, storage, null!, null!, appSettings, sessions);
        // Loopback with a free port from the fixture keeps the listener local to this test.
        var endPoint = new IPEndPoint(IPAddress.Loopback, ControllerFixture.FreePort());
        using var listener = new UiSocketListener(endPoint);
        _ = new UiConnections(listener, statusProvider, new EmpowerIncomingContractLogic(statusProvider), true);
        listener.Start();

        using var client = new TcpClient();
        await client.ConnectAsync(endPoint);
        // One JSON message per line, serialized with System.Text.Json, the same framing the
        // listener is expected to read.
        using var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(client.GetStream(), client.GetStream(), new SystemTextJsonFormatter()));
        rpc.StartListening();
        var error = await Assert.ThrowsAsync<RemoteInvocationException>(() => rpc.InvokeAsync("setAutoStart", true));

        // Checking both code and message keeps any other failure, such as an unknown method, from
        // passing.
        Assert.Equal((-10, "Not allowed"), (error.ErrorCode, error.Message));
        Assert.False(appSettings.AutoStart);
    }
}
