namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider whose sign-in the user may ask to be kept.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
