/*
 * Picks the first LoginAction, in list order, from a list of actions, or null when there is none.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    public static LoginAction? FindFirstLoginAction(this List<IAction> actions) => actions.OfType<LoginAction>().FirstOrDefault();
}
