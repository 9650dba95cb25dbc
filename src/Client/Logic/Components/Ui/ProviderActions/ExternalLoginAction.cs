/*
 * Holds the state of an external-provider login: a progress flag, the username, the provider, a
 * user-switch flag and an optional app instance Guid.
 */
using System;
using System.Security;
using Shared.Client.App.Connection;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }

    public string? Username { get; set; }

    public string? Provider { get; set; }

    public bool SwitchUser { get; set; }
    
    public Guid? LiveAppInstance { get; set; }
}
