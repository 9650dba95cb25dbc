/*
 * Turns update-state notices and the user's response into one update prompt. The first Complete
 * creates the single NewClientUpdateAction and keeps the start callback. Later Downloading,
 * Complete and Error notices only adjust that object's flags and push it again. ProcessAsync
 * resets the flags, runs the stored callback and shows any error.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class UpdateClientHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Set only on the first Complete; later results never replace it.
    /// </summary>
    private StartUpdatingDelegate _startUpdating;
    /// <summary>
    /// Null until the first Complete, then reused and never recreated here.
    /// </summary>
    private NewClientUpdateAction _updateClientAction;

    public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not UpdateClientConsumable update)
        {
            return Task.CompletedTask;
        }

        var updateResult = update.UpdateResult;

        switch (updateResult.State)
        {
            case UpdateClientState.Downloading:
            {
                // A notice that arrives before any Complete has nothing to update, so it is
                // dropped.
                if (_updateClientAction == null)
                {
                    break;
                }

                Log.Debug("Update state 'downloading' - create update action");
                _updateClientAction.IsDownloading = true;
                Logic.RequestNewInput(_updateClientAction);
            }
                break;
            case UpdateClientState.Complete:
            {
                if (_updateClientAction == null)
                {
                    Log.Debug("Update state 'complete' - create update action");
                    _startUpdating = updateResult.StartUpdateAction;
                    _updateClientAction = new NewClientUpdateAction
                    {
                        IsInformed = true,
                        UpdateLink = updateResult.UpdateLink,
                        IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware
                    };
                    // Only the first Complete goes through RequestAction; later changes use
                    // RequestNewInput on the same object.
                    RequestAction(_updateClientAction, props);
                }
                else
                {
                    Log.Debug("Update state 'complete'");
                    // A null or empty link keeps the earlier one: a link "a" followed by an empty
                    // link leaves "a" in place.
                    if (!string.IsNullOrEmpty(updateResult.UpdateLink))
                    {
                        _updateClientAction.UpdateLink = updateResult.UpdateLink;
                    }

                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                }
            }
                break;
            case UpdateClientState.Error:
            {
                if (_updateClientAction == null)
                {
                    break;
                }

                Log.Debug("Update state 'error'");
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
            }
                break;
            default:
                // Enum.GetName gives null for an undefined value, which prints as empty quotes.
                Log.Debug($"Unhandled update state: '{Enum.GetName(typeof(UpdateClientState), updateResult.State)}'");
                break;
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is not NewClientUpdateAction)
        {
            return Task.CompletedTask;
        }

        // Needs a consumed Complete first, since both fields are set there. The cleared flags are
        // pushed before the callback runs.
        _updateClientAction.IsInformed = false;
        _updateClientAction.IsDownloading = false;
        _updateClientAction.ErrorMessage = null;
        Logic.RequestNewInput(_updateClientAction);

        Log.Info("Trigger version update");
        // On false, the action returns to informed with the callback's error and is pushed again.
        if (!_startUpdating(out var errorMessage))
        {
            Log.Warn("Failed to start update package");
            _updateClientAction.ErrorMessage = errorMessage;
            _updateClientAction.IsInformed = true;
            _updateClientAction.IsDownloading = false;
            Logic.RequestNewInput(_updateClientAction);
        }

        return Task.CompletedTask;
    }
}
