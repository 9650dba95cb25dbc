using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction: UserAction
{

    public readonly string Collective;

    /// <summary>
    /// Every instance shares the same fixed id, so only one such action can exist by id.
    /// </summary>
    private const string FixedId = "message-of-the-day";
    
    public MessageOfTheDayAction(string collective, string message)
        : base(FixedId, message, null, null, false) => Collective = collective;

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "messageOfTheDay";
}
