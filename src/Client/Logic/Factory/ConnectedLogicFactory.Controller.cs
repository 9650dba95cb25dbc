/*
 * Builds the controller logic for a session. Its controller URL and identity provider come from
 * the login data, and everything else it needs comes from the pieces given to the factory.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// The part that names ControllerLogic; it joins the build with ControllerLogic.cs.
/// </summary>
public partial class ConnectedLogicFactory
{
    /// <summary>
    /// The UserActionLifeCycleLogic and SiteStatusProvider should be the same instances that the
    /// session's other Create calls received.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
        => new(loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider,
            certificateProvider, siteStatusProvider, deviceClaimsFrequencySeconds);
}
