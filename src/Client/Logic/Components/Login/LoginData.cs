using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One sign-in: where, with which provider, and what it leaves for the user to see.
/// </summary>
public class LoginData
{
    public required ControllerUrl ControllerUrl { get; init; }

    public required IdentityProvider IdentityProvider { get; init; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    public string? OnBoardingOtpMessage { get; set; }

    public string? OnBoardingUsername { get; set; }

    /// <summary>
    /// The sign-in may use the credentials stored for the profile.
    /// </summary>
    public bool UseStoredCredentials { get; set; }

    public List<IConsumable> Consumables { get; } = [];

    public Toggle? ForceKeepMeSignedIn { get; set; }
}
