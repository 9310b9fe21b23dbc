using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Between the entitlement tokens and the VPN device: it turns the tokens into the site
/// configuration to deploy (none while suspended) and keeps the site statuses the device reports.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly object _lock = new();
    private Sites _sites = new();
    private bool _sitesChanged;
    private bool _suspended;

    public SiteStatusProvider(ITokenProvider tokenProvider, ControllerUrl controllerUrl)
    {
        _tokenProvider = tokenProvider;
        ControllerUrl = controllerUrl;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
    }

    /// <summary>The controller whose entitlements these sites are.</summary>
    public ControllerUrl ControllerUrl { get; }

    public bool Suspended
    {
        get => _suspended;
        set
        {
            if (_suspended == value)
            {
                return;
            }
            _suspended = value;
            if (!value)
            {
                // The sites dropped at suspension come back even when the device reports nothing new.
                lock (_lock)
                {
                    _sitesChanged = true;
                }
            }
            UpdateSiteConfig();
        }
    }

    /// <summary>The entitlement tokens of the sites to deploy; empty while suspended.</summary>
    public IReadOnlyList<EntitlementToken> SiteConfig { get; private set; } = Array.Empty<EntitlementToken>();

    public void UpdateSiteConfig()
    {
        var tokens = _suspended ? null : _tokenProvider.AuthorizationData?.Tokens;
        SiteConfig = tokens?.ToList() ?? new List<EntitlementToken>();
        Log.Debug($"Site configuration of '{ControllerUrl}': [{string.Join(", ", SiteConfig.Select(t => t.SiteInfo.Name))}]");
    }

    /// <summary>Keeps a copy of what the device reported, as the device goes on changing its own.</summary>
    public void UpdateSiteStatuses(Sites sites)
    {
        var copy = sites.ToJson().ToObject<Sites>();
        lock (_lock)
        {
            _sites = copy;
            _sitesChanged = true;
        }
    }

    public Sites Sites
    {
        get
        {
            lock (_lock)
            {
                return _sites;
            }
        }
    }

    /// <summary>The latest site statuses; true when they changed since the last call.</summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (_lock)
        {
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    private Task HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
    }
}
