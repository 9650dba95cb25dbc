/*
 * A user action asking for a credentials password; its ToString shows the remedy properties and
 * the message but never the entered Password.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties? RemedyProperties { get; init; }

        public string? Password { get; set; }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
