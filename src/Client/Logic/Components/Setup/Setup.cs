using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles the user set up.
/// </summary>
public class Setup
{
    public List<Profile> Profiles { get; } = [];

    /// <summary>
    /// Profiles that trust the controller's active CA trust its next CA from now on.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string activeCaFingerprint, string nextCaFingerprint)
    {
        foreach (var profile in Profiles.Where(profile =>
                     activeCaFingerprint.Equals(profile.CaFingerprint, StringComparison.OrdinalIgnoreCase)))
        {
            profile.CaFingerprint = nextCaFingerprint;
        }
    }
}
