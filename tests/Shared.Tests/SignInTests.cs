/*
 * Drives each client sign-in path against a controller fixture owned by this class: credentials
 * with remember-me, retries after a failure, TOTP and FIDO2 on-boarding, OIDC and SAML through a
 * followed browser link, and certificates with a PIN, plus the message-of-the-day and
 * client-update actions. SignInSession wires the client pieces, an action center and factory-built
 * login logic. A test calls Start for a LoginLogic and PromptAsync to run rounds until a given
 * action is pending. It then fills and submits that action as a UI would, and calls RunAsync until
 * ProcessAsync reports success.
 */
using System.Net;
using Platform;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Tests;

/// <summary>
/// With a controller of its own: on-boarding bob registers his secret there for good.
/// </summary>
public class SignInTests(ControllerFixture controller) : IClassFixture<ControllerFixture>
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own session with fresh
    /// temp folders, client and action center, while the controller fixture is shared.
    /// </summary>
    private readonly SignInSession _session = new(controller);

    /// <summary>
    /// Waits for the credentials prompt, fills and submits it, but does not wait for the outcome,
    /// so callers follow with RunAsync. The password goes in as UTF-8 bytes wrapped in SecureBytes.
    /// </summary>
    private async Task<CredentialsLoginAction> SubmitCredentialsAsync(LoginLogic logic, string username, string password, bool rememberMe = false)
    {
        var prompt = await _session.PromptAsync<CredentialsLoginAction>(logic);
        (prompt.Username, prompt.Password, prompt.RememberMe) = (username, new SecureBytes(System.Text.Encoding.UTF8.GetBytes(password)), rememberMe);
        await prompt.SubmitWithProcessingAsync();
        return prompt;
    }

    [Fact]
    public async Task Credentials_RememberMe_SignsInAgainFromStorage()
    {
        var provider = _session.Provider<CredentialProvider>("local");
        await SubmitCredentialsAsync(_session.Start(provider), "alice", "alice-password", rememberMe: true);
        // The second Start passes autoLogin and answers no prompt, so its success has to come from
        // what the first, remembered sign-in left behind.
        Assert.True(await _session.RunAsync());

        Assert.True(await _session.RunAsync(_session.Start(provider, autoLogin: true)));
        Assert.Equal("alice", _session.Client.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task Credentials_EmptyUserOrWrongPasswordShowTheError_ASecondTrySignsIn()
    {
        var logic = _session.Start(_session.Provider<CredentialProvider>("local"));
        var failed = new AuthenticationDisplayMessages().AuthenticationFailed;
        // Both bad pairs run against the same logic, fetching the prompt afresh for each attempt.
        foreach (var (username, password) in new[] { ("", "alice-password"), ("alice", "wrong") })
        {
            var prompt = await SubmitCredentialsAsync(logic, username, password);
            // RunAsync returns false only when the until condition fires, so false here means the
            // error showed before any accepted sign-in.
            Assert.False(await _session.RunAsync(until: () => prompt.ErrorMessage != null));
            Assert.Equal(failed, prompt.ErrorMessage!.Message);
        }

        // The same LoginLogic still accepts a correct pair after two failed attempts.
        await SubmitCredentialsAsync(logic, "alice", "alice-password");
        Assert.True(await _session.RunAsync());
    }

    [Fact]
    public async Task OnBoardingTotp_CancelReturnsToThePrompt_TheRightCodeSignsIn()
    {
        var logic = _session.Start(_session.Provider<CredentialProvider>("local"));
        await SubmitCredentialsAsync(logic, "bob", "bob-password");
        var registration = await _session.PromptAsync<OnBoardingOtpAction>(logic);
        // The secret read later from this cancelled prompt is what the authenticator app would
        // hold; cancelling sends the flow back to the credentials prompt.
        registration.Cancel();
        await SubmitCredentialsAsync(logic, "bob", "bob-password");

        // The secret is registered already: the code of the app it went to is asked.
        var otp = await _session.PromptAsync<OnBoardingOtpAction>(logic);
        // Once the code prompt shows, no credentials prompt is left pending.
        Assert.Null(_session.Pending<CredentialsLoginAction>());
        // Totp computes the current code from the secret shown at registration.
        otp.Otp = ControllerFixture.Totp(registration.Secret!);
        await otp.SubmitWithProcessingAsync();
        Assert.True(await _session.RunAsync());
        Assert.Equal("bob", _session.Client.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task OnBoardingFido2_TheSecurityKeySignsIn()
    {
        var logic = _session.Start(_session.Provider<CredentialProvider>("local"));
        await SubmitCredentialsAsync(logic, "dave", "dave-password");
        var otp = await _session.PromptAsync<OnBoardingOtpAction>(logic);
        // The file-backed authenticator built in Start uses the same Fido2Pin, so the PIN typed
        // here agrees with it.
        Assert.True(otp.FIDO2 && otp.FIDO2PinRequired);
        otp.Fido2Pin = SignInSession.Fido2Pin;
        await otp.SubmitWithProcessingAsync();
        Assert.True(await _session.RunAsync());
        Assert.Equal("dave", _session.Client.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task Oidc_SignsInThroughTheBrowser_ThenWithTheRefreshTokenAlone()
    {
        var provider = _session.Provider<OidcProvider>("oidc");
        await _session.SignInThroughBrowserAsync(_session.Start(provider));

        _session.AppSettings.AutoSaml = true;
        Assert.True(await _session.RunAsync(_session.Start(provider, autoLogin: true)));
        // The first browser sign-in added one link; Single shows the auto-login start sent none,
        // so the second sign-in needed no browser.
        Assert.Single(_session.Links);
    }

    [Fact]
    public async Task Saml_SignsInThroughTheBrowser()
    {
        await _session.SignInThroughBrowserAsync(_session.Start(_session.Provider<SamlProvider>("saml")));
        Assert.Equal("alice", _session.Client.Tokens.ClaimsToken!.Info.Username);
    }

    [Fact]
    public async Task Certificate_AsksThePin_AWrongPinFails_TheRightOneSignsInAndIsCached()
    {
        // Caching is enabled before the first sign-in so the correct PIN is kept for the
        // auto-login start at the end.
        _session.AppSettings.PinCaching = true;
        var provider = _session.Provider<CertificateProvider>("certificates");
        var logic = _session.Start(provider);
        var prompt = await _session.PromptAsync<CertificateLoginAction>(logic);
        // The fixture's certificate folder must hold exactly one certificate; its Id is chosen as
        // the thumbprint.
        prompt.SetCertificateThumbprint(Assert.Single(prompt.Certificates!).Id);
        await prompt.SubmitWithProcessingAsync();
        // The first submit only opens the PIN UI, and cancelling the PIN closes it again without
        // signing in, leaving the prompt usable.
        Assert.False(await _session.RunAsync(until: () => prompt.ShowPinUi));
        prompt.SetCancelPin();
        await prompt.SubmitAsync();
        Assert.False(await _session.RunAsync(until: () => !prompt.ShowPinUi));

        // NetworkCredential serves here only to turn a plain string into a SecureString.
        prompt.Pin = new NetworkCredential("", "wrong-pin").SecurePassword;
        await prompt.SubmitWithProcessingAsync();
        Assert.False(await _session.RunAsync(until: () => prompt.ErrorMessage != null));
        Assert.Equal(DisplayMessages.CertificateFailed, prompt.ErrorMessage!.Message);

        prompt.Pin = new NetworkCredential("", "alice-pin").SecurePassword;
        await prompt.SubmitWithProcessingAsync();
        Assert.True(await _session.RunAsync());

        // The next session selects the certificate and signs in with the cached PIN.
        Assert.True(await _session.RunAsync(_session.Start(provider, autoLogin: true)));
    }

    [Fact]
    public async Task MessageOfTheDay_ConfirmedOnce()
    {
        // The user-action life cycle runs without any login: the notice handler is added, and
        // confirmations reach the settings through the event hook.
        var logic = _session.UserActions;
        logic.AddHandler(new NoticeHandler(logic, _session.Settings));
        _session.Actions.OnMessageOfTheDayConfirmed += _session.Settings.AddOrUpdateConfirmedMessageOfTheDay;
        var motd = new MotdConsumable("127.0.0.1", "Welcome.");

        await logic.ConsumeAsync(motd);
        Assert.Single(_session.Actions.GetPendingConsumerActions().OfType<MessageOfTheDayAction>()).Respond();
        await logic.ProcessAsync();
        Assert.True(_session.Settings.IsMessageOfTheDayConfirmed("127.0.0.1", "Welcome."));
        Assert.Empty(_session.Actions.GetPendingConsumerActions());

        // The with-expression makes a value-equal copy; since that message is already confirmed in
        // settings, no new action is queued.
        await logic.ConsumeAsync(motd with { });
        Assert.Empty(_session.Actions.GetPendingConsumerActions());
    }

    [Fact]
    public async Task ClientUpdate_FromTheAuthorization_AcceptedAndInstalled()
    {
        var logic = _session.UserActions;
        logic.AddHandler(new UpdateClientHandler(logic));
        await SubmitCredentialsAsync(_session.Start(_session.Provider<CredentialProvider>("local")), "alice", "alice-password");
        Assert.True(await _session.RunAsync());
        var authorization = _session.Client.Tokens.AuthorizationData!;
        // The update URL and force flag come from the authorization data of a real sign-in; a true
        // result comes with one queued NewClientUpdateAction.
        Assert.True(await _session.Updates.TriggerVersionUpdateAsync(authorization.ClientUpdateUrl!, authorization.ForceClientUpdate));

        var prompt = Assert.Single(_session.Actions.GetPendingConsumerActions().OfType<NewClientUpdateAction>());
        prompt.Respond();
        await logic.ProcessAsync();
        Assert.False(prompt.IsInformed);
        Assert.EndsWith(Path.Combine("updates", "client-update.pkg") + "\n",
            await File.ReadAllTextAsync(Path.Combine(_session.Data, "installed-updates.log")));
    }
}

/// <summary>
/// One session's sign-in joined as the service joins it: the client's controller pieces, an action
/// center, and the login logic from the factory with the platform stand-ins. The tests answer the
/// pending action as the UI would.
/// </summary>
internal sealed class SignInSession
{
    /// <summary>
    /// Passed both to the FileFido2Authenticator built in Start and entered by the FIDO2 test, so
    /// the two always agree.
    /// </summary>
    public const string Fido2Pin = "1234";

    private readonly ControllerFixture _controller;
    /// <summary>
    /// Last logic returned by Start; RunAsync falls back to it when no logic is given.
    /// </summary>
    private LoginLogic? _logic;

    /// <summary>
    /// Auto-property initializers for Client, Actions, AppSettings, Data and Links run before this
    /// body, so Client.Storage and Data are ready here. The link handler is hooked first so links
    /// sent through SendSamlLink land in Links. UserActions comes last because it takes the
    /// handlers and update logic built above.
    /// </summary>
    public SignInSession(ControllerFixture controller)
    {
        _controller = controller;
        Actions.OnSendSamlLink += (link, _) => Links.Add(link);
        ProviderHandlers = new ProviderHandlerFactory(Client.Storage, Client.Certificates, "127.0.0.1", Actions.SendSamlLink);
        Settings = new FileSettingsManager(Data);
        Updates = new VersionUpdateLogic(Client.Storage, new UpdateInstaller(Data), Path.Combine(Data, "updates"), 10);
        UserActions = new UserActionLifeCycleLogic(Actions, ProviderHandlers, Updates);
    }

    public ControllerClient Client { get; } = new();

    public ActionCenter Actions { get; } = new();

    public AppSettings AppSettings { get; } = new(ClientType.Desktop, new Client.Logic.Components.Setup.Setup());

    /// <summary>
    /// A new temp folder per session, holding settings, the updates folder and the installer log.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory().FullName;

    public FileSettingsManager Settings { get; }

    public VersionUpdateLogic Updates { get; }

    public UserActionLifeCycleLogic UserActions { get; }

    public ProviderHandlerFactory ProviderHandlers { get; }

    /// <summary>
    /// Links in the order they were sent; SignInThroughBrowserAsync follows the first.
    /// </summary>
    public List<string> Links { get; } = [];

    /// <summary>
    /// The profile's identity provider, after the controller was set up as adding the profile does.
    /// </summary>
    public T Provider<T>(string name) where T : IdentityProvider
    {
        // Sets up the controller at the fixture's URL with its CA fingerprint and the named
        // provider, ignoring the other outputs; IsType fails the test if the provider is of
        // another type.
        Client.LoginApi.InitializeController(_controller.Url, _controller.StandIn.CaFingerprint, name, null, out var provider, out _, out _);
        return Assert.IsType<T>(provider);
    }

    public LoginLogic Start(IdentityProvider provider, bool autoLogin = false)
    {
        // A new factory per call. FIDO2 signing uses the key file in the test output directory,
        // and certificates come from the fixture's folder.
        var factory = new LoginLogicFactory(Actions, AppSettings, Client.LoginApi, Client.Storage, Settings, ProviderHandlers,
            new FileFido2Authenticator(Path.Combine(AppContext.BaseDirectory, "fido2-test-key.pem"), Fido2Pin),
            new FileCertificateStore(_controller.CertificateFolder));
        // autoLogin is captured by a lambda that the logic reads, and the new logic also becomes
        // the default for RunAsync.
        return _logic = factory.Create(new LoginData { ControllerUrl = _controller.Url, IdentityProvider = provider }, () => autoLogin, false);
    }

    public T? Pending<T>() where T : class => Actions.GetPendingConsumerActions().OfType<T>().FirstOrDefault();

    /// <summary>
    /// Runs the session's processing rounds until the sign-in is accepted (true) or the condition holds.
    /// </summary>
    public async Task<bool> RunAsync(LoginLogic? logic = null, Func<bool>? until = null)
    {
        // At most 100 rounds with 100 ms pauses, so about ten seconds plus processing before the
        // TimeoutException. Success is checked before the condition, so a round that does both
        // returns true.
        for (var round = 0; round < 100; round++)
        {
            // With no logic passed, this relies on Start having been called; the time since start
            // is passed as the current time.
            if (await (logic ?? _logic)!.ProcessAsync(null, false, Time.GetTimeInSecondsSinceStart()))
            {
                return true;
            }

            if (until?.Invoke() == true)
            {
                return false;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The sign-in did not get there.");
    }

    public async Task<T> PromptAsync<T>(LoginLogic logic) where T : class
    {
        // Fails if the sign-in finishes before the action appears, since nothing would then be
        // pending to answer.
        Assert.False(await RunAsync(logic, () => Pending<T>() != null));
        return Pending<T>()!;
    }

    /// <summary>
    /// Submits the external prompt, follows the link the UI gets as a browser would, and runs until signed in.
    /// </summary>
    public async Task SignInThroughBrowserAsync(LoginLogic logic)
    {
        var prompt = await PromptAsync<ExternalLoginAction>(logic);
        await prompt.SubmitWithProcessingAsync();
        // Waits until the submit has sent a link; LoginInProgress shows the logic is now waiting
        // on the browser.
        Assert.False(await RunAsync(logic, () => Links.Count > 0));
        Assert.True(prompt.LoginInProgress);
        // Plays the browser against the fixture, after which the logic must complete and the
        // external prompt be gone.
        await ControllerFixture.SignInAtLinkAsync(Links[0], "alice", "alice-password");
        Assert.True(await RunAsync(logic));
        Assert.Null(Pending<ExternalLoginAction>());
    }
}
