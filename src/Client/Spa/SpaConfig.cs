namespace Shared.Client.Spa;

/// <summary>
/// The single-packet authorization key that opens a server's port before the connection.
/// </summary>
public class SpaConfig
{
    public string? Name { get; set; }

    public string? Key { get; set; }
}
