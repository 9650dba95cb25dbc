namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Downloading,
    Complete,
    Error
}

/// <summary>
/// Where a client update stands, and how to start it once downloaded.
/// </summary>
public record UpdateClientResult(UpdateClientState State, StartUpdatingDelegate StartUpdateAction, string UpdateLink,
    bool IsUpgradableGnomeSoftware = false);
