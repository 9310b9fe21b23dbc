using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Enums;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Follows the sites the device reports, keeps one gateway logic per gateway of each site, and
/// tells when every site has been down for <see cref="AllSitesDownSeconds"/>.
/// </summary>
public partial class SitesLogic : IDisposable
{
    /// <summary>
    /// In seconds, compared against the difference of Time.Seconds.
    /// </summary>
    public const double AllSitesDownSeconds = 30;

    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly Dictionary<string, List<IGatewayLogic>> _gatewayLogics = new();
    private Dictionary<string, SiteStatus> _statuses = new();
    private HashSet<string> _unreachableSites = new();
    private Time? _allSitesDownSince;
    private bool _allSitesUnavailableRaised;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ITokenProvider tokenProvider)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _tokenProvider = tokenProvider;
    }

    public event Action? OnAllSitesUnavailable;

    public ClientAppSource ClientAppSource { get; } = new();

    /// <summary>Online once every site is up and one of its gateways accepted the entitlement token.</summary>
    public LogicStatus Status { get; private set; } = LogicStatus.Working;

    public IReadOnlyDictionary<string, List<IGatewayLogic>> GatewayLogics => _gatewayLogics;

    public void SynchronizeSites(Types.Sites sites, bool changed, Time currentTime)
    {
        if (changed)
        {
            // A copy, so later changes to sites.Statuses do not reach this logic.
            _statuses = new Dictionary<string, SiteStatus>(sites.Statuses);
            // ToList is needed because DisposeGateways removes keys from the dictionary being
            // enumerated.
            foreach (var gone in _gatewayLogics.Keys.Where(site => !_statuses.ContainsKey(site)).ToList())
            {
                DisposeGateways(gone);
            }
        }

        foreach (var (site, status) in _statuses)
        {
            // Runs even when changed is false, so a new entitlement token alone can recreate the
            // gateways.
            var gateways = UpdateGateways(site);
            var up = IsUp(status);
            foreach (var gateway in gateways)
            {
                // Only the site's current gateway is told it is connected. The others close their
                // channels and go Idle.
                gateway.Process(currentTime, up && IsCurrentGateway(status, gateway, gateways));
            }
        }

        // Needs at least one site. Every site must be up with at least one gateway Accepted.
        // Unreachable sites are not looked at here.
        Status = _statuses.Count > 0 && _statuses.All(s => IsUp(s.Value) &&
                     _gatewayLogics.GetValueOrDefault(s.Key)?.Any(g => g.Status == GatewayStatus.Accepted) == true)
            ? LogicStatus.Online
            : LogicStatus.Working;

        CheckAllSitesDown(currentTime);
    }

    public bool IsSiteUp(string site) => _statuses.TryGetValue(site, out var status) && IsUp(status);

    public void ResetAllSitesDownTimeStamp()
    {
        _allSitesDownSince = null;
        _allSitesUnavailableRaised = false;
    }

    /// <summary>Sites named unreachable count as down even while their tunnel is up.</summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        Log.Info($"Sites on fallback: [{string.Join(", ", fallbackSites)}], unreachable: [{string.Join(", ", unreachableSites)}]");
        _unreachableSites = unreachableSites.ToHashSet();
    }

    public List<Site>? GetSites() =>
        _statuses.Count == 0
            ? null
            : _statuses.Select(status => new Site { Name = status.Key, Status = status.Value.Status }).ToList();

    private static bool IsUp(SiteStatus status) => status.Status == "connected";

    /// <summary>
    /// gateways[0] is only reached from the loop over gateways, so the list is not empty there. A
    /// null GatewayId makes the first gateway current.
    /// </summary>
    private static bool IsCurrentGateway(SiteStatus status, IGatewayLogic gateway, List<IGatewayLogic> gateways) =>
        status.GatewayId == null ? gateway == gateways[0] : status.GatewayId == gateway.GatewayName;

    private void CheckAllSitesDown(Time currentTime)
    {
        // No sites never counts as all down. An unreachable site counts as down even when its
        // status is connected.
        var allDown = _statuses.Count > 0 && _statuses.All(s => !IsUp(s.Value) || _unreachableSites.Contains(s.Key));
        if (!allDown)
        {
            ResetAllSitesDownTimeStamp();
            return;
        }

        // Set on the first all-down call and kept. First down at 100 s means the event comes at
        // the first call at or after 130 s.
        _allSitesDownSince ??= currentTime;
        // Raised once per down period, until a site comes back or ResetAllSitesDownTimeStamp runs.
        if (_allSitesUnavailableRaised || currentTime.Seconds - _allSitesDownSince.Value.Seconds < AllSitesDownSeconds)
        {
            return;
        }

        Log.Warn("Every site is unavailable.");
        _allSitesUnavailableRaised = true;
        OnAllSitesUnavailable?.Invoke();
    }

    /// <summary>Recreates a site's gateway logics when its entitlement names other gateways.</summary>
    private List<IGatewayLogic> UpdateGateways(string site)
    {
        // A site without an entitlement token gets an empty list, which disposes all of its
        // gateway logics.
        var names = _tokenProvider.GetEntitlementToken(site)?.SiteInfo.Gateways.Select(g => g.Name).ToList() ?? new List<string>();
        // The order counts: the same names in another order recreate every gateway logic.
        if (_gatewayLogics.TryGetValue(site, out var logics) && logics.Select(l => l.GatewayName).SequenceEqual(names))
        {
            return logics;
        }

        DisposeGateways(site);
        // OfType drops null results from the factory.
        logics = names.Select(name => _gatewayLogicFactory.CreateGatewayLogic(site, name, $"Site '{site}'", ClientAppSource))
            .OfType<IGatewayLogic>()
            .ToList();
        _gatewayLogics[site] = logics;
        return logics;
    }

    private void DisposeGateways(string site)
    {
        if (_gatewayLogics.Remove(site, out var logics))
        {
            logics.ForEach(l => l.Dispose());
        }
    }

    public void Dispose()
    {
        // ToList is needed because DisposeGateways removes keys during the loop.
        foreach (var site in _gatewayLogics.Keys.ToList())
        {
            DisposeGateways(site);
        }
        _statuses.Clear();
    }
}
