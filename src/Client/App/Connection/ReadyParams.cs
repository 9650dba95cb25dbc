namespace Shared.Client.App.Connection;

/// <summary>
/// What the UI says when it is ready: whether to sign in automatically and the settings it keeps.
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string? StoredSettingsBlob { get; set; }
}
