using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform pieces a session works with.
/// </summary>
public record AppConfiguration(ISettingsManager SettingsManager, ISecureStorage SecureStorage, IPlatformTools PlatformTools);
