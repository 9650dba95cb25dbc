using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;
/// <summary>
/// Signs in with the SAML response the browser brings to the provider handler's listener: an input
/// without a response sends the sign-in link, the response's arrival signs in.
/// </summary>
public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
	private readonly ProviderHandlerFactory _providerHandlerFactory;
	private readonly SamlProvider _provider;
	private ProviderHandler? _providerHandler;

	public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
			ProviderHandlerFactory providerHandlerFactory, LoginData loginData, SamlProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData)
	{
		_providerHandlerFactory = providerHandlerFactory;
		_provider = provider;
	}

	/// <summary>
	/// A sign-in waiting for the browser stops; the prompt is asked again.
	/// </summary>
	protected override Task HandleCancelAsync(ExternalLoginAction action)
	{
		CleanProviderHandler();
		_provider.DiscardToken();
		action.LoginInProgress = false;
		return Task.CompletedTask;
	}

	protected override Task DefaultActionDataAsync(ExternalLoginAction action)
	{
		action.Provider = _provider.Name;
		return Task.CompletedTask;
	}

	protected override Task CleanUpAsync(ExternalLoginAction action)
	{
		CleanProviderHandler();
		return Task.CompletedTask;
	}

	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		return allowAutoLogin && AppSettings.AutoSaml;
	}

	protected override void RemoveErrorMessages(ExternalLoginAction action)
	{
	}

	protected override async Task HandleInputAsync(ExternalLoginAction action)
	{
		// Without a response, a new input (also a retry or a switch of user) sends a new link; the
		// listener's answer asks for processing again.
		if (string.IsNullOrEmpty(_provider.SamlResponse))
		{
			var switchUser = action.SwitchUser;
			action.SwitchUser = false;
			action.LoginInProgress = true;
			CleanProviderHandler();
			_providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false)!;
			await _providerHandler.RenewTokenAsync(() =>
			{
				RequireProcessing();
				return Task.CompletedTask;
			}, action.LiveAppInstance, switchUser, AutoLoginOngoing).ConfigureAwait(false);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		action.LoginInProgress = false;
		CleanProviderHandler();
		try
		{
			await LoginAsync().ConfigureAwait(false);
			await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
			return;
		}
		catch (OnBoardingOtpException)
		{
			try
			{
				LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
				return;
			}
			catch (ErrorMessageException e)
			{
				action.ErrorMessage = e.ErrorMessage;
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("SAML login aborted due to collective failover during login.");
			return;
		}
		catch (ErrorMessageException e)
		{
			action.ErrorMessage = e.ErrorMessage;
		}

		// A response serves one sign-in.
		_provider.DiscardToken();
		await RequestNewInputAsync(action).ConfigureAwait(false);
	}

	private void CleanProviderHandler()
	{
		_providerHandler?.CleanUp();
		_providerHandler = null;
	}
}
