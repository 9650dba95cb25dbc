using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The user's profiles and the session of the selected one. A profile group is the profiles with
/// the same <see cref="Profile.Grouping"/>, in their order; when each one's controller was last
/// found unavailable decides which of them a failover goes on with.
/// </summary>
public class SessionCollection(Setup.Setup setup)
{
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTimeOffset> _unavailableAt = [];
    private bool _selectionPending;

    public event Action<ISessionLogic?>? OnSessionChanging;
    public event Action? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic { get; private set; }

    public IEnumerable<Profile> Profiles => setup.Profiles;

    /// <summary>
    /// The profile chosen last; its session is current once the processing loop switched to it.
    /// </summary>
    public Profile? SelectedProfile { get; private set; }

    public bool SelectionPending
    {
        get
        {
            lock (_lock)
            {
                return _selectionPending;
            }
        }
    }

    /// <summary>
    /// Asks the processing loop to switch to the profile's session (none: no session).
    /// </summary>
    public void Select(Profile? profile)
    {
        lock (_lock)
        {
            SelectedProfile = profile;
            _selectionPending = true;
        }

        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>
    /// The selection asked for since the last call, if any.
    /// </summary>
    public bool TakeSelection(out Profile? profile)
    {
        lock (_lock)
        {
            profile = SelectedProfile;
            var pending = _selectionPending;
            _selectionPending = false;
            return pending;
        }
    }

    /// <summary>
    /// Makes the session current; the one it replaces leaves its unavailable time behind.
    /// </summary>
    public void SetCurrent(ISessionLogic? session)
    {
        OnSessionChanging?.Invoke(session);
        if (CurrentSessionLogic != null)
        {
            Remember(CurrentSessionLogic);
        }

        lock (_lock)
        {
            CurrentSessionLogic = session;
            if (!_selectionPending)
            {
                SelectedProfile = session?.Profile;
            }
        }
    }

    /// <summary>
    /// The profiles of the profile's group in their order; the profile alone when it has none.
    /// </summary>
    public List<Profile> GetGroup(Profile profile) => profile.Grouping == null
        ? [profile]
        : setup.Profiles.Where(p => p.Grouping == profile.Grouping).ToList();

    public DateTimeOffset GetUnavailableAt(Profile profile) => CurrentSessionLogic is { } current && current.Profile.Name == profile.Name
        ? current.UnavailableAt
        : _unavailableAt.GetValueOrDefault(profile.Name);

    /// <summary>
    /// Keeps the unavailable time of a session that ends.
    /// </summary>
    public void Remember(ISessionLogic session) => _unavailableAt[session.Profile.Name] = session.UnavailableAt;

    public void ResetUnavailableAt(Profile profile)
    {
        foreach (var member in GetGroup(profile))
        {
            _unavailableAt.Remove(member.Name);
        }

        if (CurrentSessionLogic is { } current && GetGroup(profile).Any(member => member.Name == current.Profile.Name))
        {
            current.UnavailableAt = default;
        }
    }
}
