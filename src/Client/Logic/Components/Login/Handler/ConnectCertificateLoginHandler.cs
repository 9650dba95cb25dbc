using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;
/// <summary>
/// Signs in with a certificate of the platform's store: the chosen certificate signs the challenge
/// of freshly fetched provider details, its PIN asked for when none is given or cached.
/// </summary>
public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
	private readonly ICertificateStore? _store;
	private readonly CertificateProvider _provider;

	public ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
			ICertificateStore? store, LoginData loginData, CertificateProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData)
	{
		_store = store;
		_provider = provider;
	}

	/// <summary>
	/// Closes the PIN prompt; the certificate list is asked again.
	/// </summary>
	protected override Task HandleCancelAsync(CertificateLoginAction action)
	{
		action.Pin = null;
		action.ShowPinUi = false;
		return Task.CompletedTask;
	}

	/// <summary>
	/// Lists the store's certificates (none without a store); the profile's current one keeps its
	/// instance (and its cached PIN) and is selected.
	/// </summary>
	protected override Task DefaultActionDataAsync(CertificateLoginAction action)
	{
		var current = _provider.SecureCertificate;
		action.Certificates = (_store?.ListCertificates() ?? []).Select(certificate => new SecureCertificate(_store!, certificate))
				.Select(listed => listed.Id == current?.Id ? current : listed).ToList();
		action.SelectedCertificate = action.Certificates.Find(listed => listed == current);
		action.UsePinCaching = AppSettings.PinCaching;
		return Task.CompletedTask;
	}

	protected override bool CanAutoLogin(bool allowAutoLogin)
	{
		return allowAutoLogin && _provider.SecureCertificate?.HasCachedPin == true;
	}

	protected override void RemoveErrorMessages(CertificateLoginAction action)
	{
	}

	protected override async Task HandleInputAsync(CertificateLoginAction action)
	{
		// A cancelled PIN prompt closes; a refresh lists the certificates again.
		if (action.CancelPinUi || action.Refresh)
		{
			if (action.Refresh)
			{
				await DefaultActionDataAsync(action).ConfigureAwait(false);
			}

			action.CancelPinUi = action.Refresh = action.ShowPinUi = false;
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		// A change of certificate drops the PIN cached for the one chosen before.
		if (action.CleanPin)
		{
			_provider.SecureCertificate?.RemoveCertificatePin();
			action.CleanPin = false;
		}

		var certificate = action.SelectedCertificate;
		var pin = action.Pin == null ? null : new NetworkCredential(string.Empty, action.Pin).Password;
		action.Pin?.Dispose();
		action.Pin = null;
		if (certificate == null)
		{
			action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		_provider.SecureCertificate = certificate;
		action.ShowPinUi = pin == null && !certificate.HasCachedPin;
		if (action.ShowPinUi)
		{
			await RequestNewInputAsync(action).ConfigureAwait(false);
			return;
		}

		ErrorMessage? errorMessage;
		try
		{
			_provider.SignChallenge(await FetchProviderDetailsAsync().ConfigureAwait(false), pin, AppSettings.PinCaching);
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
			catch (CollectiveFailoverPendingException)
			{
				Log.Info("Certificate login aborted due to collective failover during onboarding OTP setup.");
				return;
			}
			catch (ErrorMessageException e)
			{
				errorMessage = e.ErrorMessage;
			}
		}
		catch (CollectiveFailoverPendingException)
		{
			Log.Info("Certificate login aborted due to collective failover during login.");
			return;
		}
		catch (IOErrorMessageException e) when (AutoLoginOngoing)
		{
			// The login logic tries the cached PIN again later.
			action.ErrorMessage = e.ErrorMessage;
			await RequestNewInputAsync(action, true).ConfigureAwait(false);
			throw;
		}
		catch (ErrorMessageException e)
		{
			errorMessage = e.ErrorMessage;
		}

		action.ErrorMessage = errorMessage;
		await RequestNewInputAsync(action).ConfigureAwait(false);
	}
}
