namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts of a session, by id.
/// </summary>
public class AppShortcutStore
{
    public List<AppShortcut> Shortcuts { get; } = [];
}

/// <summary>
/// An app the user can open: its name, its link and where it comes from (an entitlement of a site,
/// or a gateway's app update).
/// </summary>
public record AppShortcut(string Id, string Name, string Url, string Source);
