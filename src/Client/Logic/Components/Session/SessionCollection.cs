using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// PENDING (session issue): one session per profile group; the selected profile's is current.
/// </summary>
public class SessionCollection
{
    public event Action<ISessionLogic?>? OnSessionChanging;
    public event Action? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic => throw new NotImplementedException("PENDING");

    public IEnumerable<Profile> Profiles => throw new NotImplementedException("PENDING");

    public Profile? SelectedProfile => throw new NotImplementedException("PENDING");
}

/// <summary>
/// PENDING (session issue): selects, switches, signs out, suspends and resumes the sessions, falls
/// over inside a profile group, and runs the processing loop.
/// </summary>
public class SessionCollectionLogic
{
    public event Action? OnSendCurrentState;
    public event Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;

    public bool ProfileSelectionOngoing => throw new NotImplementedException("PENDING");

    public bool FailoverJustCompleted => throw new NotImplementedException("PENDING");

    public bool IsFallbackSession() => throw new NotImplementedException("PENDING");

    public DateTimeOffset GetFirstUnavailableAtAtInGroup() => throw new NotImplementedException("PENDING");

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage) => throw new NotImplementedException("PENDING");

    public Task SuspendAsync() => throw new NotImplementedException("PENDING");

    public void Resume() => throw new NotImplementedException("PENDING");

    public void AbortProfileSelection() => throw new NotImplementedException("PENDING");

    public void MarkFailoverPending() => throw new NotImplementedException("PENDING");

    public void ClearFailoverJustCompleted() => throw new NotImplementedException("PENDING");

    public void PortalBannerShown() => throw new NotImplementedException("PENDING");

    public Task AddProfileConfigurationUserActionAsync(Func<Task> apply) => throw new NotImplementedException("PENDING");

    public Task RemoveProfileConfigurationUserActionAsync() => throw new NotImplementedException("PENDING");
}
