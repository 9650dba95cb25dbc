namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller profile the user added.
/// </summary>
public class Profile
{
    /// <summary>
    /// The SHA-256 fingerprint of the controller's CA certificate that the profile trusts.
    /// </summary>
    public string? CaFingerprint { get; set; }
}
