using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The user actions of a signed-in session: each consumable goes to the handlers, which ask for
/// actions; an answered action goes back, in the processing loop, to the handler that asked for it.
/// </summary>
public class UserActionLifeCycleLogic
{
    private readonly List<UserActionLifeCycleHandler> _handlers = [];
    private readonly Dictionary<IUserAction, UserActionLifeCycleHandler> _owners = [];
    private readonly Queue<IUserAction> _answered = new();
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;

    public UserActionLifeCycleLogic(IActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory,
        IVersionUpdateLogic versionUpdateLogic)
    {
        ActionCenter = actionCenter;
        _providerHandlerFactory = providerHandlerFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
    }

    public IActionCenter ActionCenter { get; }

    /// <summary>
    /// Set by a handler when the session must end, e.g. a gateway revoked it; the controller logic
    /// signs out on its next round.
    /// </summary>
    public ErrorMessage? PendingLogout { get; set; }

    public void AddHandler(UserActionLifeCycleHandler handler) => _handlers.Add(handler);

    public void RequestNewInput(IUserAction action) => _ = ActionCenter.RequestActionAsync(action);

    internal void RequestAction(UserActionLifeCycleHandler handler, IUserAction action)
    {
        lock (_owners)
        {
            if (_owners.TryAdd(action, handler) && action is Ui.ProviderActions.UserAction userAction)
            {
                userAction.OnUserInput += () =>
                {
                    lock (_answered)
                    {
                        _answered.Enqueue(action);
                    }
                };
            }
        }

        RequestNewInput(action);
    }

    public async Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming '{consumable.GetType().Name}'.");
        foreach (var handler in _handlers)
        {
            await handler.ConsumeAsync(consumable, new ConsumableProperties()).ConfigureAwait(false);
        }
    }

    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    public async Task RemoveRequestsAsync(Type type)
    {
        foreach (var action in ActionCenter.GetPendingConsumerActions().Where(type.IsInstanceOfType))
        {
            await RemoveRequestAsync((IUserAction)action).ConfigureAwait(false);
        }
    }

    public async Task RemoveRequestAsync(IUserAction action)
    {
        lock (_owners)
        {
            _owners.Remove(action);
        }

        await ActionCenter.RemoveActionAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands each answered action to the handler that asked for it.
    /// </summary>
    public async Task ProcessAsync()
    {
        while (true)
        {
            IUserAction action;
            lock (_answered)
            {
                if (!_answered.TryDequeue(out action!))
                {
                    return;
                }
            }

            UserActionLifeCycleHandler? owner;
            lock (_owners)
            {
                _owners.TryGetValue(action, out owner);
            }

            if (owner != null)
            {
                await owner.ProcessAsync(action).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A claims token renewal ended; a null result only closes the renewal the user was asked for.
    /// </summary>
    public Task TokenRenewalResultAsync(PostAuthenticationResponse? result) => RemoveRequestsAsync(typeof(TokenRenewalAction));

    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool flag) =>
        _providerHandlerFactory.CreateProviderHandler(provider, flag);

    public async ValueTask DisposeAsync()
    {
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        List<IUserAction> actions;
        lock (_owners)
        {
            actions = [.. _owners.Keys];
            _owners.Clear();
        }

        foreach (var action in actions)
        {
            await ActionCenter.RemoveActionAsync(action).ConfigureAwait(false);
        }
    }

    private Task HandleUpdateStateChangedAsync(UpdateClientResult result) => ConsumeAsync(new UpdateClientConsumable(result));
}

/// <summary>
/// Turns the consumables it takes into user actions and handles their answers.
/// </summary>
public abstract class UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
{
    protected UserActionLifeCycleLogic Logic { get; } = logic;

    protected void RequestAction(IUserAction action, ConsumableProperties props) => Logic.RequestAction(this, action);

    public abstract Task ConsumeAsync(IConsumable action, ConsumableProperties props);

    public abstract Task ProcessAsync(IUserAction action);
}
