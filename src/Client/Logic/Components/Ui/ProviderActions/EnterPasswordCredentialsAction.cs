using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties? RemedyProperties { get; init; }

        public string? Password { get; set; }

        /// <summary>
        /// The password appears in plain text in this string, so avoid logging it.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
