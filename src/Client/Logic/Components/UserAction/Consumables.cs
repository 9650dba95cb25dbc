/*
 * Records that carry an update result, a profile-settings apply callback or an unsupported
 * shortcut's source into the user-action life cycle as consumables.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

public record UpdateClientConsumable(UpdateClientResult UpdateResult) : IConsumable;

public record ProfileConfigurationUpdateConsumable(Func<Task> Apply) : IConsumable;

public record UnsupportedShortcutConsumable(string Source) : IConsumable;
