using Shared.Base.Types;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One sign-in of a session: the handler of the identity provider shows the prompt and handles the
/// answers; a second factor the controller asks for is handled by the on-boarding handler. Automatic
/// sign-in starts whenever the session starts to allow it, and retries while the controller cannot
/// be reached.
/// </summary>
public class LoginLogic : IAsyncDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly Func<LoginData, ILoginHandler> _createHandler;
    private readonly Func<LoginData, ILoginHandler> _createOnBoardingHandler;
    private readonly IActionCenterSession? _actionCenter;
    private readonly RetryTimer _autoLoginRetryTimer = new RetryTimerIncreasing(5, 60, RetryTimer.Behavior.Inactive);
    private ILoginHandler _handler;
    private bool _started;
    private bool _autoLoginAllowed;

    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, Func<LoginData, ILoginHandler> createHandler,
        Func<LoginData, ILoginHandler> createOnBoardingHandler, IActionCenterSession? actionCenter)
    {
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _createHandler = createHandler;
        _createOnBoardingHandler = createOnBoardingHandler;
        _handler = createHandler(loginData);
        _actionCenter = actionCenter;
        if (_actionCenter != null)
        {
            _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
        }
    }

    /// <summary>
    /// True once the controller accepted the sign-in.
    /// </summary>
    /// <param name="errorMessage">Shown on the prompt, e.g. why the last session ended.</param>
    /// <param name="removeCredentials">The last session removed the credentials: no automatic sign-in.</param>
    public async Task<bool> ProcessAsync(ErrorMessage errorMessage, bool removeCredentials, Time currentTime)
    {
        if (!_started)
        {
            _started = true;
            _loginData.UseStoredCredentials = !removeCredentials && _shouldAutoLogin();
            await _handler.StartAsync(errorMessage).ConfigureAwait(false);
        }

        // Automatic sign-in starts when it becomes allowed, also while the prompt is shown.
        var autoLoginAllowed = !removeCredentials && _shouldAutoLogin();
        if (autoLoginAllowed && !_autoLoginAllowed && !_handler.AutoLoginOngoing)
        {
            _loginData.UseStoredCredentials = true;
            await _handler.TryAutoLoginAsync().ConfigureAwait(false);
        }

        _autoLoginAllowed = autoLoginAllowed;

        if (_handler.RetryPending && _autoLoginRetryTimer.HasTimedOut(currentTime))
        {
            await _handler.TryAutoLoginAsync().ConfigureAwait(false);
        }

        try
        {
            await _handler.ProcessAsync().ConfigureAwait(false);
        }
        catch (IOErrorMessageException e)
        {
            Log.Info($"Automatic sign-in failed, trying again later: {e.Message}");
            _autoLoginRetryTimer.RestartTimer(currentTime);
            return false;
        }

        switch (_handler.State)
        {
            case LoginState.LoggingIn:
                _autoLoginRetryTimer.Reset();
                return true;
            case LoginState.OnBoardingOtp:
                await SwitchHandlerAsync(_createOnBoardingHandler, null).ConfigureAwait(false);
                break;
            case LoginState.Aborted:
                await SwitchHandlerAsync(_createHandler, null).ConfigureAwait(false);
                break;
        }

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        if (_actionCenter != null)
        {
            _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
        }

        await _handler.DisposeAsync().ConfigureAwait(false);
    }

    private async Task SwitchHandlerAsync(Func<LoginData, ILoginHandler> create, ErrorMessage? errorMessage)
    {
        await _handler.DisposeAsync().ConfigureAwait(false);
        _handler = create(_loginData);
        await _handler.StartAsync(errorMessage).ConfigureAwait(false);
    }

    private void HandleAutoLoginCancelled() => _ = _handler.CancelAutoLoginAsync();
}
