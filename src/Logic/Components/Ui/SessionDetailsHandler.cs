using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// What the UI shows of the signed-in session besides its state: the sites with their status, the
/// entitlements per site, whether the claims token has expired, and whether the session is
/// suspended (by the user, or by policy such as a trusted network).
/// </summary>
public class SessionDetailsHandler
{
    private readonly object _lock = new();
    private List<Site> _sites = new();
    /// <summary>
    /// Each update's JSON is compared with this value. CleanUp resets it together with _sites.
    /// </summary>
    private string _sitesJson = "[]";
    private Dictionary<string, SiteEntitlements> _entitlements = new();
    private List<string> _fallbackSites = new();
    private List<string> _unreachableSites = new();

    public event Action? OnSessionDetailsUpdated;

    /// <summary>
    /// Sites whose gateways are all backups (weight 0), and sites with no gateway at all.
    /// </summary>
    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public IReadOnlyList<Site> Sites
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while an update replaces the list.
                return _sites.ToList();
            }
        }
    }

    public bool Suspended { get; private set; }
    public bool SuspendedByPolicy { get; private set; }
    public bool PortalBannerShown { get; private set; }
    public bool ClaimsTokenExpired { get; private set; }

    /// <summary>
    /// Update sets the flags without _lock.
    /// </summary>
    public void OnNewClaimsToken(ClaimsToken claimsToken) => Update(() => ClaimsTokenExpired = false);

    public void OnClaimsTokenExpired() => Update(() => ClaimsTokenExpired = true);

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        // Both lists are sorted, so arrival order alone never counts as a change. A site with no
        // gateways is unreachable, not fallback; the Count check keeps All from being true for an
        // empty list.
        var fallback = authorizationData.Tokens.Where(t => t.SiteInfo.Gateways.Count > 0 && t.SiteInfo.Gateways.All(g => g.Weight == 0))
            .Select(t => t.SiteInfo.Name).Order().ToList();
        var unreachable = authorizationData.Tokens.Where(t => t.SiteInfo.Gateways.Count == 0).Select(t => t.SiteInfo.Name).Order().ToList();
        bool reachabilityChanged;
        lock (_lock)
        {
            _entitlements = authorizationData.SiteEntitlements;
            reachabilityChanged = !fallback.SequenceEqual(_fallbackSites) || !unreachable.SequenceEqual(_unreachableSites);
            _fallbackSites = fallback;
            _unreachableSites = unreachable;
        }

        // Raised only when either list changed. OnSessionDetailsUpdated is raised on every call.
        if (reachabilityChanged)
        {
            OnSitesUnreachableUpdated?.Invoke(fallback, unreachable);
        }

        OnSessionDetailsUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy) => Update(() => (Suspended, SuspendedByPolicy) = (true, byPolicy));

    public void Resume() => Update(() => (Suspended, SuspendedByPolicy) = (false, false));

    public void OnPortalBannerShown() => Update(() => PortalBannerShown = true);

    /// <summary>
    /// The UI hears only of a change.
    /// </summary>
    public void UpdateSites(List<Site>? sites)
    {
        sites ??= new List<Site>();
        // Sites are compared by their JSON, so an equal list built anew raises no update.
        var json = sites.ToJson();
        lock (_lock)
        {
            if (json == _sitesJson)
            {
                return;
            }

            // Keeps the caller's list itself. Sites hands out copies.
            _sites = sites;
            _sitesJson = json;
        }

        Log.Debug($"Sites: {json}");
        OnSessionDetailsUpdated?.Invoke();
    }

    public IReadOnlyDictionary<string, SiteEntitlements> GetEntitlementsContracts()
    {
        lock (_lock)
        {
            return new Dictionary<string, SiteEntitlements>(_entitlements);
        }
    }

    public void CleanUp()
    {
        lock (_lock)
        {
            _sites = new List<Site>();
            _sitesJson = "[]";
            _entitlements = new Dictionary<string, SiteEntitlements>();
            _fallbackSites = new List<string>();
            _unreachableSites = new List<string>();
        }

        // The flags are reset outside the lock, and one update is raised for the whole clean-up.
        Suspended = SuspendedByPolicy = PortalBannerShown = ClaimsTokenExpired = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    private void Update(Action change)
    {
        change();
        OnSessionDetailsUpdated?.Invoke();
    }
}
