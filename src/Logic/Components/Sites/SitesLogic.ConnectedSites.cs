using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Sites;

public partial class SitesLogic
{
    /// <summary>
    /// None when no site is up, which includes having no sites. All only when every known site is
    /// up.
    /// </summary>
    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var up = _statuses.Values.Count(IsUp);
        if (up == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }
        return up == _statuses.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }
}
