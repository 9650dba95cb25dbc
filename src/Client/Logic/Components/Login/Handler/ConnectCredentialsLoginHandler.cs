/*
 * Runs the username and password login against the controller. It fills the login action with the
 * remember-me flag and any credentials stored for the current profile, and decides whether
 * auto-login may start. On input it checks the fields, builds Credentials, puts them on the
 * provider and calls the base LoginAsync. On success, or when the controller asks for OTP
 * onboarding, StoreSettings saves the remember-me choice and the credentials before FinishAsync
 * moves to the next login state. Other failures put an error message on the action and ask for new
 * input, while a collective failover returns without asking.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;
/// <summary>
/// A LoginHandler implementation.
/// </summary>
public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
	private readonly ISecureStorage _storage;
	private readonly ISettingsManager _settingsManager;
	private readonly CredentialProvider _provider;

	/// <inheritdoc cref="LoginHandler{T}.LoginHandler(IActionCenter)"/>
	public ConnectCredentialsLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData,
			CredentialProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData)
	{
		_storage = secureStorage;
		_settingsManager = settingsManager;
		_provider = provider;
	}

	/// <inheritdoc cref="LoginHandler{T}.HandleCancelAsync(ILoginAction)"/>
	protected override async Task HandleCancelAsync(CredentialsLoginAction action)
	{
		// We don't need to do anything here
		await Task.CompletedTask;
	}

	/// <inheritdoc cref="LoginHandler{T}.DefaultActionDataAsync(ILoginAction)"/>
	protected override async Task DefaultActionDataAsync(CredentialsLoginAction action)
	{
		action.RememberMe = _provider.RememberMe;
		// FetchCredentials may return null here, in which case Username and Password are set to
		// null.
		var credentials = _storage.FetchCredentials(_settingsManager.Profile);
		action.Username = credentials?.Username;
		action.Password = credentials?.SecurePassword;
		action.UseStoredCredentials = LoginData.UseStoredCredentials;
		await Task.CompletedTask;
	}

	/// <inheritdoc cref="LoginHandler{T}.CanAutoLogin"/>
	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		var hasStoredCredentials = _storage.HasCredentials(_settingsManager.Profile);
		// && binds tighter than ||, so this reads as IsService, or (IsWeb and stored), or (stored
		// and allowAutoLogin and RememberMe). Service mode allows auto-login even without stored
		// credentials.
		return _settingsManager.IsService || _settingsManager.IsWeb && hasStoredCredentials
				|| (hasStoredCredentials && allowAutoLogin && _provider.RememberMe);
	}

	protected override void RemoveErrorMessages(CredentialsLoginAction action)
	{
	}

	protected override async Task HandleInputAsync(CredentialsLoginAction action)
	{
		var username = action.Username;
		// The password is copied into a local that the using statement disposes at the end of the
		// method, and the action's own copy is disposed at once. A null password becomes
		// SecureBytes.Empty.
		using var password = action.Password?.Clone() ?? SecureBytes.Empty;
		action.Password?.Dispose();

		// An empty password is only rejected when stored credentials are not in use. For example,
		// username "a" with an empty password and UseStoredCredentials set passes this check.
		if (string.IsNullOrEmpty(username) || !action.UseStoredCredentials && password.Length == 0)
		{
			Log.Debug("No credentials provided.");
			action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		// With stored credentials the typed password is ignored. If nothing is stored for the
		// profile, this gives null, and the next line turns that into an empty password.
		var loginPassword = action.UseStoredCredentials ? _storage.FetchCredentials(_settingsManager.Profile)?.SecurePassword : password;
		// Credentials gets its own clone, so it does not depend on the local password that is
		// disposed when the method returns.
		var credentials = new Credentials(username, loginPassword?.Clone() ?? SecureBytes.Empty);
		_provider.Credentials = credentials;
		ErrorMessage? errorMessage;
		try
		{
			await LoginAsync();
			// Settings are written only after LoginAsync returns, so a failed login never stores
			// credentials.
			StoreSettings(action, credentials);
			await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
			return;
		}
		catch (OnBoardingOtpException)
		{
			// The onboarding OTP demand comes after the credentials were accepted, so they are
			// saved here as well before the seed is set up.
			StoreSettings(action, credentials);
			try
			{
				LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
				return;
			}
			catch (CollectiveFailoverPendingException)
			{
				Log.Info("Credentials login aborted due to collective failover during onboarding OTP setup.");
				return;
			}
			catch (ErrorMessageException e)
			{
				errorMessage = e.ErrorMessage;
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("Credentials login aborted due to collective failover during login.");
			return;
		}
		catch (IOErrorMessageException e)
		{
			// During auto-login the error is shown and input is requested with the auto-login
			// flag, then the exception is rethrown to the caller. Otherwise it falls through to
			// the normal error display.
			if (AutoLoginOngoing)
			{
				action.ErrorMessage = e.ErrorMessage;
				action.AutoLoginOngoing = true;
				await RequestNewInputAsync(action, true).ConfigureAwait(false);
				throw;
			}
			errorMessage = e.ErrorMessage;
		}
		catch (ErrorMessageException e)
		{
			errorMessage = e.ErrorMessage;
		}

		// Every failure path that did not return ends here with its message.
		action.ErrorMessage = errorMessage;
		await RequestNewInputAsync(action).ConfigureAwait(false);
	}

	private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
	{
		// Service mode never changes the remember-me flag or the stored credentials.
		if (_settingsManager.IsService)
		{
			return;
		}
		if (LoginData.ForceKeepMeSignedIn != null)
		{
			// The forced setting wins: Enabled gives true, Disabled gives false, Show uses the
			// checkbox on the action, and any other value keeps the current flag.
			_provider.RememberMe = LoginData.ForceKeepMeSignedIn.Value switch
			{
				Toggle.Enabled => true,
				Toggle.Disabled => false,
				Toggle.Show => action.RememberMe,
				_ => _provider.RememberMe
			};
		}
		else
		{
			_provider.RememberMe = action.RememberMe;
		}
		AppSettings.Setup.UpdateIdentityProvider(_provider);
		// When remember-me is off, any credentials stored earlier for the profile are removed.
		if (_provider.RememberMe)
		{
			_storage.StoreCredentials(credentials, _settingsManager.Profile);
		}
		else
		{
			_storage.RemoveCredentials(_settingsManager.Profile);
		}
	}
}
