using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// The part that names SessionLogic; it joins the build with SessionLogic.cs.
/// </summary>
public partial class SitesLogic
{
    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var connected = _sites.Statuses.Keys.Count(IsConnected);
        return connected == 0 ? SessionLogic.ConnectedSitesStatus.None
            : connected == _sites.Statuses.Count ? SessionLogic.ConnectedSitesStatus.All
            : SessionLogic.ConnectedSitesStatus.Partially;
    }
}
