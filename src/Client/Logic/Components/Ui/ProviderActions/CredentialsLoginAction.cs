/*
 * Answers a service request by taking the username and password from the configurator manager's
 * stored credentials, then submits with remember-me on and stored credentials off.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string? Username { get; set; }

    public SecureBytes? Password { get; set; }

    public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        var loginCreds = configurationManager.GetCredentials();
        Username = loginCreds?.Username;
        // When no credentials are stored, both Username and Password end up null.
        Password = loginCreds?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        await SubmitAsync();
    }
}
