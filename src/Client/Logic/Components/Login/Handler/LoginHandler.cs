using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// How a sign-in handler ended.
/// </summary>
public enum LoginState
{
    /// <summary>The controller accepted the sign-in; the tokens are there.</summary>
    LoggingIn,

    /// <summary>The controller asks for a second factor to on-board the user.</summary>
    OnBoardingOtp,

    /// <summary>The sign-in stopped and starts again at the prompt.</summary>
    Aborted
}

/// <summary>
/// A sign-in handler as the login logic drives it.
/// </summary>
public interface ILoginHandler : IAsyncDisposable
{
    LoginState? State { get; }

    bool AutoLoginOngoing { get; }

    bool RetryPending { get; }

    Task StartAsync(ErrorMessage? errorMessage);

    Task<bool> TryAutoLoginAsync();

    Task ProcessAsync();

    Task CancelAutoLoginAsync();
}

/// <summary>
/// Drives one sign-in prompt: the prompt is shown through the action center, the user's answer is
/// handled in the processing loop, and the handler ends with <see cref="FinishAsync"/>.
/// </summary>
public abstract class LoginHandler<T> : ILoginHandler where T : class, ILoginAction, new()
{
    private readonly IActionCenter _actionCenter;
    private readonly T _action = new();
    private volatile bool _inputReady;
    private volatile bool _cancelRequested;

    protected LoginHandler(IActionCenter actionCenter)
    {
        _actionCenter = actionCenter;
        if (_action is Ui.ProviderActions.UserAction userAction)
        {
            userAction.OnUserInput += () => _inputReady = true;
            userAction.OnCancel += () => _cancelRequested = true;
        }
    }

    public LoginState? State { get; private set; }

    public bool AutoLoginOngoing { get; private set; }

    /// <summary>
    /// The last automatic try failed on the connection; the login logic tries again later.
    /// </summary>
    public bool RetryPending { get; private set; }

    public async Task StartAsync(ErrorMessage? errorMessage)
    {
        await DefaultActionDataAsync(_action).ConfigureAwait(false);
        _action.ErrorMessage = errorMessage;
        await RequestNewInputAsync(_action).ConfigureAwait(false);
    }

    public async Task<bool> TryAutoLoginAsync()
    {
        if (!CanAutoLogin(true))
        {
            return false;
        }

        Log.Info($"Signing in automatically with '{typeof(T).Name}'.");
        await DefaultActionDataAsync(_action).ConfigureAwait(false);
        SetAutoLogin(true);
        _inputReady = true;
        return true;
    }

    /// <summary>
    /// The user cancelled the sign-in that runs.
    /// </summary>
    protected bool CancelRequested => _cancelRequested;

    public async Task ProcessAsync()
    {
        if (_cancelRequested)
        {
            await CancelAsync().ConfigureAwait(false);
        }

        if (!_inputReady)
        {
            return;
        }

        _inputReady = false;
        RetryPending = false;
        _action.RemoveErrorMessage();
        RemoveErrorMessages(_action);
        await HandleInputAsync(_action).ConfigureAwait(false);
    }

    private async Task CancelAsync()
    {
        _cancelRequested = false;
        _inputReady = false;
        await HandleCancelAsync(_action).ConfigureAwait(false);
        await RequestNewInputAsync(_action).ConfigureAwait(false);
    }

    public async Task CancelAutoLoginAsync()
    {
        if (!AutoLoginOngoing && !RetryPending)
        {
            return;
        }

        SetAutoLogin(false);
        RetryPending = false;
        await RequestNewInputAsync(_action).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the prompt (again); with retry the login logic tries the same input again later. A
    /// handler whose sign-in has finished shows it no more.
    /// </summary>
    protected async Task RequestNewInputAsync(T action, bool retry = false)
    {
        if (State != null)
        {
            return;
        }

        RetryPending = retry;
        if (!retry)
        {
            SetAutoLogin(false);
        }

        if (action is ProcessingAction processing)
        {
            processing.Processing = false;
        }

        await _actionCenter.RequestActionAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the same input once more in the next round.
    /// </summary>
    protected void RequireProcessing() => _inputReady = true;

    protected async Task FinishAsync(LoginState state)
    {
        Log.Debug($"Sign-in with '{typeof(T).Name}' ended with '{state}'.");
        State = state;
        SetAutoLogin(false);
        await _actionCenter.RemoveActionAsync(_action).ConfigureAwait(false);
    }

    protected abstract Task HandleCancelAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    protected abstract void RemoveErrorMessages(T action);

    protected abstract Task HandleInputAsync(T action);

    protected virtual Task CleanUpAsync(T action) => Task.CompletedTask;

    public virtual async ValueTask DisposeAsync()
    {
        await CleanUpAsync(_action).ConfigureAwait(false);
        await _actionCenter.RemoveActionAsync(_action).ConfigureAwait(false);
    }

    private void SetAutoLogin(bool ongoing)
    {
        AutoLoginOngoing = ongoing;
        if (_action is AuthenticationLoginAction authentication)
        {
            authentication.AutoLoginOngoing = ongoing;
        }
    }
}
