/*
 * Base class for the controller-backed login handlers. It holds the app settings, the controller
 * login API and the shared LoginData, and gives subclasses login, provider-detail lookup and OTP
 * seed setup. Login and provider-detail lookup both call InitializeAsync first, which initializes
 * the controller under a one-slot semaphore. DisposeAsync takes the same semaphore, so disposal
 * waits for any initialization that is running.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;
/// <summary>
/// A LoginHandler implementation.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
	protected readonly AppSettings AppSettings;
	protected readonly IControllerLoginApi LoginApi;
	protected readonly LoginData LoginData;

	/// <summary>
	/// Passed to the controller on each login call.
	/// </summary>
	private readonly AuthenticationDisplayMessages _displayMessages;

	/// <inheritdoc cref="LoginHandler{T}.LoginHandler(IActionCenter)"/>
	protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi, LoginData loginData)
			: this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
	{
	}

	/// <inheritdoc cref="LoginHandler{T}.LoginHandler(IActionCenter)"/>
	protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi,
			LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
	{
		AppSettings = appSettings;
		LoginApi = loginApi;
		LoginData = loginData;
		_displayMessages = displayMessages;
	}

	/// <summary>
	/// A count of one makes this an async mutex. It is shared by InitializeAsync and DisposeAsync.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);

	protected async Task LoginAsync()
	{
		try
		{
			await InitializeAsync(LoginData).ConfigureAwait(false);
			await LoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
		}
		catch (OnBoardingOtpException e)
		{
			// The OTP message and username are kept on the shared LoginData before rethrowing, so
			// the onboarding state can read them.
			LoginData.OnBoardingOtpMessage = e.OtpMessage;
			LoginData.OnBoardingUsername = e.Username;
			throw;
		}
		catch (IOException)
		{
			// Connection failures become an IOErrorMessageException that carries the connection
			// message, so callers handle them through their error-message catches. The IOException
			// itself is not attached.
			throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
		}
	}

	protected async Task<ProviderNameObject> FetchProviderDetailsAsync()
	{
		await InitializeAsync(LoginData).ConfigureAwait(false);
		// The name is read after initialization, from the identity provider on LoginData.
		var providerName = LoginData.IdentityProvider.Name;
		return await LoginApi.GetProviderDetailsAsync(providerName).ConfigureAwait(false);
	}

	private async Task InitializeAsync(LoginData loginData)
	{
		await _lock.WaitAsync().ConfigureAwait(false);
		try
		{
			// The check runs inside the lock, so concurrent callers initialize the controller only
			// once. The out values are discarded.
			if (!LoginApi.IsControllerInitialized())
			{
				LoginApi.InitializeController(loginData.ControllerUrl, null, loginData.IdentityProvider.Name, null, out _, out _, out _);
			}
		}
		finally
		{
			_lock.Release();
		}
	}

	protected IOtpSeed InitializeOnBoardingOtpSeed()
	{
		return LoginApi.InitializeOnBoardingOtpSeed();
	}

	/// <inheritdoc cref="LoginHandler{T}.DisposeAsync"/>
	public override async ValueTask DisposeAsync()
	{
		// Waits for any initialization in progress before the base class disposes.
		await _lock.WaitAsync().ConfigureAwait(false);
		try
		{
			await base.DisposeAsync().ConfigureAwait(false);
		}
		finally
		{
			_lock.Release();
		}
	}
}
