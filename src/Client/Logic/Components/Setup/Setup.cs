using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles the user set up; a change is announced so that it is saved.
/// </summary>
public class Setup
{
    public List<Profile> Profiles { get; } = [];

    public event Action? OnChanged;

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

        OnChanged?.Invoke();
    }

    /// <summary>
    /// The settings of a profile's identity provider changed, e.g. remember-me.
    /// </summary>
    public void UpdateIdentityProvider(IdentityProvider provider) => OnChanged?.Invoke();

    public void ClearRememberMe()
    {
        foreach (var provider in Profiles.Select(profile => profile.IdentityProvider).OfType<CredentialProvider>())
        {
            provider.RememberMe = false;
        }

        OnChanged?.Invoke();
    }
}
