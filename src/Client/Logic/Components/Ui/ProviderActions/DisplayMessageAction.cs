/*
 * A user action that only shows a message within a group; its type tag is "displayMessage" and
 * ToString prints the message.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction: UserAction
{
    public DisplayMessageAction(string id, string message, string groupId)
        : base(id, message, null, groupId, false)
    {
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "displayMessage";
}
