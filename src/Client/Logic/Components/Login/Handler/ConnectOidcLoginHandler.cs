/*
 * Runs the external OIDC login. Defaults come from a refresh token stored for the provider, and
 * provider details are fetched from the controller when no tokens exist yet. It first tries to log
 * in with the tokens it has. If that fails, it creates a provider handler through the factory to
 * renew the tokens, passing a callback that requests input again. _providerHandler,
 * _tryProviderLogin, _switchUser and _blockRetry carry state between repeated HandleInputAsync
 * calls, so the same input can lead to a first attempt, a retry on the running handler, or cleanup
 * after the callback. Errors put a message on the action and request input. During auto-login, IO
 * errors are rethrown after a retry request, and a collective failover returns silently.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler;
/// <summary>
/// A LoginHandler implementation.
/// </summary>
public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
	private readonly ISecureStorage _storage;
	private readonly ProviderHandlerFactory _providerHandlerFactory;
	private readonly OidcProvider _provider;

	/// <inheritdoc cref="LoginHandler{T}.LoginHandler(IActionCenter)"/>
	public ConnectOidcLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage,
			ProviderHandlerFactory providerHandlerFactory, LoginData loginData, OidcProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData)
	{
		_storage = secureStorage;
		_providerHandlerFactory = providerHandlerFactory;
		_provider = provider;
	}

	/// <summary>
	/// Set while a token renewal is running. CleanProviderHandler and CleanUpAsync clean it up and
	/// set it back to null.
	/// </summary>
	private ProviderHandler? _providerHandler;
	/// <summary>
	/// Set by the renewal callback. While it is set, cancel does nothing and the retry branch is
	/// skipped, and the next input pass that does not start a renewal resets the state and shows an
	/// error.
	/// </summary>
	private bool _tryProviderLogin;
	/// <summary>
	/// Keeps a switch-user request after the action's own flag is reset, so the renewal and the
	/// retry still receive it.
	/// </summary>
	private bool _switchUser;
	/// <summary>
	/// True while a renewal starts, so input that arrives in that time is not treated as a retry.
	/// It is cleared after the tokens are renewed, or by a timer one second later.
	/// </summary>
	private bool _blockRetry;

	/// <inheritdoc cref="LoginHandler{T}.HandleCancelAsync(ILoginAction)"/>
	protected override async Task HandleCancelAsync(ExternalLoginAction action)
	{
		// Cancel only acts when a login is in progress and the handler has not yet called back.
		if (!_tryProviderLogin && action.LoginInProgress)
		{
			CleanProviderHandler();
			action.LoginInProgress = false;
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
	}

	/// <inheritdoc cref="LoginHandler{T}.DefaultActionDataAsync(ILoginAction)"/>
	protected override Task DefaultActionDataAsync(ExternalLoginAction action)
	{
		try
		{
			// CreateFromJson may return null, which leaves the username and refresh token null. If
			// it throws FormatException, the lines below are skipped, so Provider is not set on
			// the action.
			var refreshToken = OidcRefreshToken.CreateFromJson(_storage.FetchOidcRefreshToken(_provider.Name));
			action.Username = refreshToken?.Username;
			action.Provider = _provider.Name;
			_provider.RefreshToken = refreshToken?.RefreshToken;
		}
		catch (FormatException)
		{
			Log.Warn("Stored RefreshToken not properly formatted.");
		}

		return Task.CompletedTask;
	}

	/// <inheritdoc cref="LoginHandler{T}.CleanUpAsync"/>
	protected override Task CleanUpAsync(ExternalLoginAction action)
	{
		// Like CleanProviderHandler, but it also clears the callback flag.
		_providerHandler?.CleanUp();
		_providerHandler = null;
		_tryProviderLogin = false;
		return Task.CompletedTask;
	}

	/// <inheritdoc cref="LoginHandler{T}.CanAutoLogin"/>
	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		// Auto-login needs the AutoSaml setting as well as the caller's permission.
		return allowAutoLogin && AppSettings.AutoSaml;
	}

	protected override void RemoveErrorMessages(ExternalLoginAction action)
	{
	}

	private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
	{
		// Callers rethrow the exception after this, so the retry runs with the auto-login flag.
		action.AutoLoginOngoing = true;
		await RequestNewInputAsync(action, true).ConfigureAwait(false);
	}

	protected override async Task HandleInputAsync(ExternalLoginAction action)
	{
		try
		{
			// If we do not have any tokens, the provider was not prefilled.
			if (!_provider.HasTokens)
			{
				// FetchProviderDetailsAsync initializes the controller first.
				var providerContract = await FetchProviderDetailsAsync().ConfigureAwait(false);
				_provider.UpdateDetails(providerContract);
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("OIDC login aborted due to collective failover during provider details fetch.");
			return;
		}
		catch (IOErrorMessageException e)
		{
			action.ErrorMessage = e.ErrorMessage;
			// Outside auto-login the IO error message stays on the action and the method goes on
			// with the login steps below.
			if (AutoLoginOngoing)
			{
				await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
				throw;
			}
		}
		catch (ErrorMessageException e)
		{
			// This error should not be automatically retried.
			action.ErrorMessage = e.ErrorMessage;
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}
		catch (Exception e)
		{
			// Any other failure here is shown as a generic internal error.
			Log.Warn($"Failed to download additional provider details: '{e.Message}'");
			action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		if (action.SwitchUser)
		{
			// Switching user drops the refresh token from memory and from storage. The action flag
			// is reset so the switch runs only once.
			_provider.RefreshToken = null;
			action.Username = null;
			_storage.RemoveOidcRefreshToken(_provider.Name);
			_switchUser = action.SwitchUser;
			action.SwitchUser = false;
		}

		// Ignore input if we should retry and the provider handler was not cleared.
		if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
		{
			// A handler is already running and has not called back, so this input is treated as a
			// retry on it. Input is requested first, then Retry is called with the stored
			// switch-user flag.
			await RequestNewInputAsync(action).ConfigureAwait(false);
			try
			{
				((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
			}
			catch (ErrorMessageException e)
			{
				Log.Warn($"OIDC retry failed '{e.Message}'");
				action.ErrorMessage = e.ErrorMessage;
				await RequestNewInputAsync(action).ConfigureAwait(false);
			}
			return;
		}

		Log.Debug($"providerHandler is null: {_providerHandler == null}");
		bool loginValidated;
		try
		{
			// Returns false without contacting the controller when no tokens are present.
			loginValidated = await ValidateLoginAsync(action);
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("OIDC login aborted due to collective failover during login validation.");
			return;
		}

		if (!loginValidated && !_tryProviderLogin && _providerHandler == null)
		{
			// An error from validation is shown to the user instead of starting a renewal, unless
			// auto-login is ongoing.
			if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
			{
				await RequestNewInputAsync(action).ConfigureAwait(false);
				return;
			}

			action.LoginInProgress = true;
			_providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);
			try
			{
				// The callback passed to the renewal runs HandleHandlerInputAsync, which sets
				// _tryProviderLogin and drops this handler.
				_blockRetry = true;
				var tokenRenewed = await _providerHandler.RenewTokenAsync(async () => { await HandleHandlerInputAsync(action).ConfigureAwait(false); },
						action.LiveAppInstance, _switchUser, AutoLoginOngoing).ConfigureAwait(false);
				// When the renewal succeeds, the handler is cleaned up and the login is validated
				// again. Success returns at once, otherwise the login is marked as no longer in
				// progress.
				if (tokenRenewed)
				{
					_blockRetry = false;
					CleanProviderHandler();
					if (await ValidateLoginAsync(action))
					{
						return;
					}
					action.LoginInProgress = false;
				}

				// set blockRetry back to false if renewTokenAsync failed us too fast
				// or acting as internal login handler blocking too long
				Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

				// Discard stored username to prevent relogin from an OIDC error.
				if (string.IsNullOrEmpty(_provider.RefreshToken))
				{
					// With no refresh token left, the stored username is cleared so it does not
					// trigger another login.
					action.Username = null;
				}
			}
			catch (CollectiveFailoverPendingException)
			{
				Log.Info("OIDC login aborted due to collective failover during token renewal.");
				return;
			}
			catch (IOErrorMessageException e)
			{
				Log.Warn($"OIDC login failed '{e.Message}'");
				action.ErrorMessage = e.ErrorMessage;
				if (AutoLoginOngoing)
				{
					await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
					throw;
				}
				// Outside auto-login, an IO failure resets the progress flag, the username and the
				// handler before input is requested again.
				action.LoginInProgress = false;
				action.Username = null;
				CleanProviderHandler();
			}
			catch (ErrorMessageException e)
			{
				Log.Warn($"OIDC login failed '{e.Message}'");
				action.ErrorMessage = e.ErrorMessage;
				action.LoginInProgress = false;
				action.Username = null;
				CleanProviderHandler();
			}
			// Restart handlers
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
		else if (_tryProviderLogin)
		{
			// The handler has called back without a login being started above. The state is reset,
			// a default message is used if there is none, and the tokens are discarded before new
			// input is requested.
			action.LoginInProgress = false;
			action.Username = null;
			_tryProviderLogin = false;

			if (!action.ErrorMessage.HasError())
			{
				action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
			}

			CleanProviderHandler();
			_provider.DiscardToken(false);
			await RequestNewInputAsync(action).ConfigureAwait(false);
		}
	}

	private async Task HandleHandlerInputAsync(ExternalLoginAction action)
	{
		_tryProviderLogin = true;
		action.LoginInProgress = false;
		CleanProviderHandler();
		// Input is requested with the second flag set, and RequireProcessing then marks the
		// handler for further processing after that input.
		await RequestNewInputAsync(action, true).ConfigureAwait(false);

		// Continue after new input is handled
		RequireProcessing();
	}

	private void CleanProviderHandler()
	{
		// The handler is cleaned up before the reference is dropped.
		_providerHandler?.CleanUp();
		_providerHandler = null;
	}

	/// <summary>
	/// Returns true when login was successful
	/// </summary>
	private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
	{
		if (!_provider.HasTokens)
		{
			Log.Debug("OIDC tokens missing, don't try logging in yet.");
			return false;
		}

		try
		{
			await LoginAsync().ConfigureAwait(false);
			await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
			return true;
		}
		catch (OnBoardingOtpException e)
		{
			try
			{
				// If the controller supplied a username and the provider has none, the provider
				// takes it and the whole validation runs again.
				if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
				{
					Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
					_provider.Username = e.Username;
					return await ValidateLoginAsync(action);
				}
				// Otherwise the onboarding OTP seed is set up and the login moves to the
				// onboarding state, which counts as a successful login.
				LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
				return true;
			}
			catch (ErrorMessageException ex)
			{
				action.ErrorMessage = ex.ErrorMessage;
			}
		}
		catch (IOErrorMessageException e)
		{
			action.ErrorMessage = e.ErrorMessage;
			// During auto-login a retry is requested and the exception is rethrown. Otherwise the
			// message stays on the action and the method returns false.
			if (AutoLoginOngoing)
			{
				await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
				throw;
			}
			return false;
		}
		catch (ErrorMessageException e)
		{
			action.ErrorMessage = e.ErrorMessage;
		}
		// Error-message failures end here, returning false with their message on the action.
		return false;
	}
}
