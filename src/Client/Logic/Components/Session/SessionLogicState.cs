using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session: idle, signing in, signed in, disconnecting. A transition discards the
/// state left and prepares the state entered, if the state left allows it.
/// </summary>
public abstract class SessionLogicState(SessionLogic sessionLogic, ConnectionStatus connectionStatus) : IInternalState
{
    protected SessionLogic SessionLogic { get; } = sessionLogic;

    public ConnectionStatus ConnectionStatus { get; set; } = connectionStatus;

    public abstract Task ProcessAsync(Time currentTime);

    public async Task<bool> DoTransitionAsync(SessionLogicState newState)
    {
        if (!CanEnter(newState))
        {
            return false;
        }

        await SessionLogic.DiscardStateAsync(this).ConfigureAwait(false);
        await SessionLogic.PrepareStateAsync(newState).ConfigureAwait(false);
        return true;
    }

    protected abstract bool CanEnter(SessionLogicState newState);

    public override string ToString() => $"{GetType().Name} ({ConnectionStatus})";
}

/// <summary>
/// Where a session starts before it shows the sign-in prompt.
/// </summary>
public class IdleState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    protected override bool CanEnter(SessionLogicState newState) => newState is LoggingInState;
}

/// <summary>
/// The sign-in prompt; signed in, the session goes on to <see cref="LoggedInState"/>.
/// </summary>
public class LoggingInState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Idle)
{
    public override Task ProcessAsync(Time currentTime) => SessionLogic.ProcessLoggingInAsync(currentTime);

    protected override bool CanEnter(SessionLogicState newState) => newState is LoggedInState;
}

/// <summary>
/// Signed in: connecting until every site is connected, or until the timeout shows the sites the
/// session has.
/// </summary>
public class LoggedInState(SessionLogic sessionLogic, int connectingStatusTimeout)
    : SessionLogicState(sessionLogic, ConnectionStatus.Connecting)
{
    private Time? _connectingSince;

    public override async Task ProcessAsync(Time currentTime)
    {
        await SessionLogic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
        if (ConnectionStatus != ConnectionStatus.Connecting || SessionLogic.IsSuspended)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime;
        var sites = SessionLogic.GetConnectedSites();
        if (sites == SessionLogic.ConnectedSitesStatus.All || sites == SessionLogic.ConnectedSitesStatus.Partially &&
            currentTime >= _connectingSince.Value + (TimePassed)connectingStatusTimeout)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            SessionLogic.HandleConnectionStatusChanged();
        }
    }

    protected override bool CanEnter(SessionLogicState newState) => newState is DisconnectingState;
}

/// <summary>
/// Tears the signed-in session down and goes back to the sign-in prompt.
/// </summary>
public class DisconnectingState(SessionLogic sessionLogic) : SessionLogicState(sessionLogic, ConnectionStatus.Disconnecting)
{
    public override Task ProcessAsync(Time currentTime) => SessionLogic.ProcessDisconnectingAsync();

    protected override bool CanEnter(SessionLogicState newState) => newState is LoggingInState;
}
