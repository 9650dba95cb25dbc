using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller profile the user added: where the controller is, the CA it trusts and the identity
/// provider it signs in with. Profiles of one group fall over to each other.
/// </summary>
public class Profile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider)
{
    public string Name { get; } = name;

    public ControllerUrl ControllerUrl { get; } = controllerUrl;

    public IdentityProvider IdentityProvider { get; } = identityProvider;

    /// <summary>
    /// The SHA-256 fingerprint of the controller's CA certificate that the profile trusts.
    /// </summary>
    public string? CaFingerprint { get; set; }

    /// <summary>
    /// The profile group, or null.
    /// </summary>
    public string? Grouping { get; set; }

    public string ToLogString() => $"profile '{Name}' at {ControllerUrl.Url.Host}";
}

/// <summary>
/// The controller that sends a profile configuration: its CA and its host.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaFingerprint, string ControllerHost);

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}
