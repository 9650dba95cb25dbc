// The service: reads its settings, creates the platform stand-ins and the real classes, joins them,
// serves the UI and runs the processing loop until the UI asks it to quit.
using System.Net;
using Platform;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Ssl.Server;

// Returns the argument after the first occurrence of name, or fallback when name is absent or is
// the last argument. Example: with args "--data x", Arg("--data") gives "x"; with "--data" alone
// it gives the fallback.
string? Arg(string name, string? fallback = null) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

const int connectionTimeout = 10;
const int deviceClaimsFrequencySeconds = 300;
// CreateDirectory makes the folder when it is missing and returns it; FullName turns a relative
// --data into an absolute path, which the logs, settings, storage, updates and certificates below
// all build on.
var data = Directory.CreateDirectory(Arg("--data", "service-data")!).FullName;
var loopback = Arg("--host", IPAddress.Loopback.ToString())!;
// Parsing ignores case, so "web" selects Web; an unknown name throws here, before anything else is
// created.
var clientType = Enum.Parse<ClientType>(Arg("--client-type", nameof(ClientType.Desktop))!, true);
Log.LogFolder = data;
Log.Level = Enum.Parse<LogLevel>(Arg("--log-level", nameof(LogLevel.Info))!, true);

var settings = new FileSettingsManager(data, isWeb: clientType == ClientType.Web);
var storage = new FileSecureStorage(data);
var systemInformation = new SystemInformation();
var setup = new Setup();
var appSettings = new AppSettings(clientType, setup)
{
    AutoSaml = settings.AutoSaml, AutoStart = settings.AutoStart, PinCaching = settings.PinCaching,
    NoIntroMessage = settings.NoIntroMessage
};
var sessionCollection = new SessionCollection(setup);
var setupLogic = new SetupLogic(setup, sessionCollection, settings, storage, systemInformation, connectionTimeout);
var versionUpdateLogic = new VersionUpdateLogic(storage, new UpdateInstaller(data), Path.Combine(data, "updates"), connectionTimeout);
var logPackageHandler = new LogPackageHandler();
var statusProvider = new StatusProvider(setupLogic, logPackageHandler, settings, storage, systemInformation,
    versionUpdateLogic, appSettings, sessionCollection);
var sessionCollectionLogic = new SessionCollectionLogic(sessionCollection, statusProvider,
    new AppConfiguration(settings, storage, new PlatformTools(data)), appSettings, versionUpdateLogic, systemInformation,
    logPackageHandler,
    new FileFido2Authenticator(Arg("--fido2-key", Path.Combine(AppContext.BaseDirectory, "fido2-test-key.pem"))!, Arg("--fido2-pin")),
    new FileCertificateStore(Directory.CreateDirectory(Path.Combine(data, "certificates")).FullName),
    new VpnDriverAddress(Arg("--driver-host", loopback)!, int.Parse(Arg("--driver-port", "9000")!)), loopback,
    connectionTimeout, deviceClaimsFrequencySeconds);
if (clientType == ClientType.Web)
{
    // A web UI keeps the secure store itself and hands it back at ready.
    storage.OnChanged += statusProvider.SendStoredSettings;
}

// IPAddress.Parse accepts only an address literal, so --host must be an IP address and not a host
// name; the UI port defaults to 9100.
using var listener = new UiSocketListener(new IPEndPoint(IPAddress.Parse(loopback), int.Parse(Arg("--ui-port", "9100")!)));
// The instance is not kept in a variable; the last argument tells it whether the UIs are web UIs.
_ = new UiConnections(listener, statusProvider, new EmpowerIncomingContractLogic(statusProvider), clientType == ClientType.Web);
listener.Start();

using var quit = new CancellationTokenSource();
// A shutdown from the UI cancels the token handed to the loop below; once the loop returns, the
// using declarations dispose the token source and the listener.
statusProvider.OnShutdown += quit.Cancel;
await sessionCollectionLogic.RunAsync(quit.Token);
Log.Info("Service stopped.");
