/*
 * A user action for an external provider's password, with init-only remedy properties and name.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction : UserAction
{
    public RemedyProperties? RemedyProperties { get; init; }

    public string? Name { get; init; }

    public override string Type => "enterPasswordExternal";
}
