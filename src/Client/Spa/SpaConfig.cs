namespace Shared.Client.Spa;

/// <summary>
/// The single-packet authorization key that opens a server's port before the connection.
/// </summary>
public class SpaConfig
{
    public string? Name { get; set; }

    public string? Key { get; set; }
}

/// <summary>
/// A site's SPA key with the way it is sent: "none" without a key, else "udp-tcp" (a UDP packet
/// before the TCP connect).
/// </summary>
public record SpaConfigWithMode(string Mode, string? Name, string? Key)
{
    public SpaConfigWithMode(SpaConfig spa) : this(spa.Key == null ? "none" : "udp-tcp", spa.Name, spa.Key)
    {
    }
}
