namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>A client app an entitlement names; it is launched by opening its URI.</summary>
public record ClientApp(string Id, string Name, string SiteId, string Uri);

/// <summary>
/// The client apps of the session: those the entitlements name, narrowed for a site to the ones
/// its gateway announces once it has announced any.
/// </summary>
public class ClientAppSource
{
    private readonly object _lock = new();
    private readonly Dictionary<string, HashSet<string>> _announced = new();
    private List<ClientApp> _entitled = new();

    public void SetEntitledApps(List<ClientApp> apps)
    {
        lock (_lock)
        {
            _entitled = apps;
        }
    }

    public void SetGatewayApps(string siteId, List<string> appNames)
    {
        lock (_lock)
        {
            _announced[siteId] = appNames.ToHashSet();
        }
    }

    public List<ClientApp> GetApps()
    {
        lock (_lock)
        {
            return _entitled.Where(a => !_announced.TryGetValue(a.SiteId, out var names) || names.Contains(a.Name)).ToList();
        }
    }
}
