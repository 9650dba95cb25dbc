/*
 * Starts the built Service.dll as a child dotnet process, with a VPN driver beside it, and drives
 * it over its UI TCP port using newline-delimited JSON-RPC. The service pushes its state through
 * the "state" method, which is stored in a volatile field; StateAsync polls that field until a
 * predicate holds. The single test adds the profile and fails one credential sign-in, then
 * succeeds with the next. It then activates the message of the day, logs out and quits. Dispose
 * kills the process tree if the test stops early.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Shared.Client.Resources;
using StreamJsonRpc;
using Vpnd;

namespace Shared.Tests;

/// <summary>
/// The service as it is started (its built output as a child process) with the controller and VPN
/// driver stand-ins, driven over its UI socket as the UI drives it.
/// </summary>
[Collection(nameof(ControllerFixture))]
public sealed class ServiceTests(ControllerFixture controller) : IDisposable
{
    /// <summary>
    /// Each test instance has its own temporary folder for the CA file, the key file and the
    /// service data.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private VpnDriverStandIn? _vpnd;
    private Process? _service;
    /// <summary>
    /// The field is volatile because the RPC handler writes it on another thread while StateAsync
    /// reads it in a loop.
    /// </summary>
    private volatile JsonNode? _state;

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, so after a failed test no child process is left
        // holding its ports.
        _service?.Kill(true);
        _service?.Dispose();
        _vpnd?.Dispose();
    }

    private async Task<JsonRpc> StartServiceAsync()
    {
        // The driver reads the controller CA and the token signing key from files, so both are
        // written before it starts.
        File.WriteAllText(Path.Combine(_folder, "ca.crt"), controller.StandIn.CaCertificatePem);
        File.WriteAllText(Path.Combine(_folder, "signing-public.pem"), controller.SigningPublicKey);
        _vpnd = VpnDriverStandIn.Start(["--port", "0", "--controller-ca", Path.Combine(_folder, "ca.crt"),
            "--token-key", Path.Combine(_folder, "signing-public.pem")]);
        var uiPort = ControllerFixture.FreePort();
        // The service path comes from this test assembly's output folder, with the
        // tests/Shared.Tests segment replaced by app. Both projects therefore need matching output
        // layouts.
        var service = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Shared.Tests"), "app"), "Service.dll");
        _service = Process.Start("dotnet", [service, "--data", Path.Combine(_folder, "service"), "--ui-port", uiPort.ToString(),
            "--driver-port", _vpnd.Port.ToString(), "--log-level", "Warn"]);

        var client = new TcpClient();
        // Retries every 100 ms until the service listens. The exception filter lets the
        // SocketException escape once the process has exited, so a crashed service fails the test
        // instead of looping forever.
        while (!client.Connected)
        {
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, uiPort);
            }
            catch (SocketException) when (!_service.HasExited)
            {
                await Task.Delay(100);
            }
        }

        var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(client.GetStream(), client.GetStream(), new SystemTextJsonFormatter()));
        // The handler is added before StartListening, so a state pushed right after connecting
        // already has a handler.
        rpc.AddLocalRpcMethod("state", (JsonNode state) => _state = state);
        rpc.StartListening();
        return rpc;
    }

    /// <summary>
    /// The latest state once it shows what the predicate looks for (within 30 s).
    /// </summary>
    private async Task<JsonNode> StateAsync(Func<JsonNode, bool> shows)
    {
        // 300 rounds of 100 ms give the 30 s limit.
        for (var i = 0; i < 300; i++)
        {
            if (_state is { } state && shows(state))
            {
                return state;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"Last state: {_state?.ToJsonString()}");
    }

    /// <summary>
    /// Returns the first action of the given type in the state's actions array, or null if there is
    /// none.
    /// </summary>
    private static JsonNode? Prompt(JsonNode state, string type) => state["actions"]!.AsArray().FirstOrDefault(action => (string?)action!["type"] == type);

    [Fact]
    public async Task Alice_AddsTheProfileSignsInAndOut_ThenQuitEndsTheService()
    {
        using var rpc = await StartServiceAsync();
        await rpc.InvokeAsync("ready", false);
        var first = await StateAsync(_ => true);
        // The first state after ready must show an idle connection, with auto-start and PIN
        // caching off.
        Assert.Equal(("idle", false, false), ((string?)first["connectionStatus"], (bool)first["autoStart"]!, (bool)first["pinCaching"]!));

        Assert.Equal("Local controller", await rpc.InvokeAsync<string>("setMimeUrl", controller.StandIn.ProfileUrl, false));
        await StateAsync(state => Prompt(state, "credentialsLogin") != null);
        // An empty username makes this attempt fail. The prompt then shows the
        // authentication-failed message until removeLoginError clears it.
        await rpc.InvokeAsync<bool>("loginCredentials", "", "alice-password", true, false);
        await StateAsync(state => (string?)Prompt(state, "credentialsLogin")?["errorMessage"]?["message"] == new AuthenticationDisplayMessages().AuthenticationFailed);
        Assert.True(await rpc.InvokeAsync<bool>("removeLoginError"));
        await StateAsync(state => Prompt(state, "credentialsLogin") is { } prompt && prompt["errorMessage"] == null);

        await rpc.InvokeAsync<bool>("loginCredentials", "alice", "alice-password", true, false);
        // Waits until both sites are connected and have the IPv4 addresses that the controller
        // configuration hands out.
        await StateAsync(state => (string?)state["connectionStatus"] == "connected" && state["session"]!["sites"]!.AsArray()
            .Select(site => $"{site!["name"]} {site["connected"]} {site["allocatedIpv4"]}")
            .SequenceEqual(["Site A true 10.100.0.10", "Site B true 10.200.0.10"]));
        // The message of the day is picked only once a displayMessage action and an mfa action are
        // also pending.
        var motd = (await StateAsync(state => Prompt(state, "displayMessage") != null && Prompt(state, "mfa") != null))["actions"]!
            .AsArray().First(action => (string?)action!["type"] == "messageOfTheDay")!;
        Assert.True(await rpc.InvokeAsync<bool>("activateUserAction", (string)motd["id"]!));
        await StateAsync(state => (bool?)Prompt(state, "messageOfTheDay")?["active"] == true);

        await rpc.InvokeAsync("logout");
        await StateAsync(state => (string?)state["connectionStatus"] == "idle" && Prompt(state, "credentialsLogin") != null);
        await rpc.InvokeAsync("quit");
        // The service gets 30 s to exit, and exit code 0 shows that quit ended it normally.
        await _service!.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, _service.ExitCode);
    }
}
