using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Session;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    Disconnecting
}

/// <summary>
/// A session as the UI side sees it.
/// </summary>
public interface ISessionLogic
{
    IActionCenter ActionCenter { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    Profile Profile { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    /// <summary>
    /// When the profile's controller was last found unavailable; the default when it was not.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }

    void LogExtraInfo(string systemTempDir);
}

/// <summary>
/// A logic whose work is split into states.
/// </summary>
public interface IStateLogic
{
    LogicStatus Status { get; }

    Task ProcessAsync(Time currentTime);

    Task PrepareStateAsync(IInternalState internalState);

    Task DiscardStateAsync(IInternalState internalState);
}

public interface IInternalState;

public static class ConnectionStatusExtensions
{
    public static bool IsDisconnected(this ConnectionStatus status) => status is ConnectionStatus.Idle or ConnectionStatus.Disconnecting;
}
