using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    /// <summary>
    /// The URL with its host resolved to an address, IPv4 first; null when it does not resolve.
    /// </summary>
    public static Uri? Lookup(Uri url)
    {
        try
        {
            var addresses = Dns.GetHostAddresses(url.DnsSafeHost);
            var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            return address == null ? null : new UriBuilder(url) { Host = address.ToString() }.Uri;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
