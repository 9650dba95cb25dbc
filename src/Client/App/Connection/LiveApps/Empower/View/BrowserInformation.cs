namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The browser a web UI runs in.
/// </summary>
public class BrowserInformation
{
    public string? Name { get; set; }

    public string? Version { get; set; }
}
