/*
 * Keeps one session's pending actions in a single list, locked on the list itself, and passes
 * UI-bound links, state requests, shortcut launches and confirmations on through its events. A
 * request replaces a pending action with the same id in place, or else appends it. Removal and
 * clean-up raise the pending-updated event after the lock is released. Readers always get a copy
 * of the list.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Extensions;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Holds the pending actions of one session in the order they were asked for. An action asked for
/// again replaces the pending one with the same id.
/// </summary>
public class ActionCenter : IActionCenter, IActionCenterSession
{
    /// <summary>
    /// Kept in order of first request; the list doubles as the lock object for every read and
    /// write.
    /// </summary>
    private readonly List<IAction> _pending = [];

    public AppShortcutStore? AppShortcutStore { get; set; }

    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
    public event Action<string, string>? OnMessageOfTheDayConfirmed;
    public event AutoLoginCancelledDelegate? OnAutoLoginCancelled;

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_pending)
        {
            return [.. _pending];
        }
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        lock (_pending)
        {
            return _pending.OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
        }
    }

    public async Task RequestActionAsync(IAction action)
    {
        lock (_pending)
        {
            // Matches by Id, not by reference: with pending [A, B], a new object B2 carrying B's
            // id gives [A, B2] and keeps B's place.
            var index = _pending.FindIndex(pending => pending.Id == action.Id);
            if (index < 0)
            {
                _pending.Add(action);
            }
            else
            {
                _pending[index] = action;
            }
        }

        Log.Debug($"Action '{action.Type}' ({action.Id}) requested.");
        // Raised after the lock is released, so handlers that read the list again are not held up
        // by it.
        await OnPendingConsumerActionsUpdatedAsync.InvokeAsync().ConfigureAwait(false);
    }

    public async Task RemoveActionAsync(IAction action)
    {
        lock (_pending)
        {
            // Removal matches by the list's equality, unlike the Id match in RequestActionAsync;
            // when nothing was removed there is no log and no update event.
            if (!_pending.Remove(action))
            {
                return;
            }
        }

        Log.Debug($"Action '{action.Type}' ({action.Id}) removed.");
        await OnPendingConsumerActionsUpdatedAsync.InvokeAsync().ConfigureAwait(false);
    }

    public void SendWeblink(string url) => OnSendWeblink?.Invoke(url);

    public void SendSamlLink(string url, Guid? instance) => OnSendSamlLink?.Invoke(url, instance);

    public void SendCurrentState() => OnSendCurrentState?.Invoke();

    public void CancelAutoLogin() => OnAutoLoginCancelled?.Invoke();

    public async Task AppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (OnAppShortcutLaunchedAsync != null)
        {
            // Invoking the multicast delegate directly would return only the last handler's task;
            // walking the invocation list awaits each handler in subscription order.
            foreach (var handler in OnAppShortcutLaunchedAsync.GetInvocationList().Cast<Func<string, string, bool, Task>>())
            {
                await handler(uri, source, succeeded).ConfigureAwait(false);
            }
        }
    }

    public void ConfirmMessageOfTheDay(string collective, string message) => OnMessageOfTheDayConfirmed?.Invoke(collective, message);

    /// <summary>
    /// Drops every pending action and the app shortcuts of the ended session.
    /// </summary>
    public async Task CleanUpAsync()
    {
        lock (_pending)
        {
            _pending.Clear();
        }

        // The update event follows, so the UI is told the list is now empty.
        AppShortcutStore = null;
        await OnPendingConsumerActionsUpdatedAsync.InvokeAsync().ConfigureAwait(false);
    }
}
