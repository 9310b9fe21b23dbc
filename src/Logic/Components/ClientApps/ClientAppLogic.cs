using System.ComponentModel;
using System.Diagnostics;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The client apps (the app shortcuts the entitlements name): a launch asked for waits until the
/// app's site is up, then opens the app's URI with the application the system has for it. The
/// action center follows each launch from start to result, or its cancellation.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ActionCenter _actionCenter;
    private readonly SitesLogic _sitesLogic;
    private readonly List<ClientApp> _pending = new();

    public ClientAppLogic(ActionCenter actionCenter, SitesLogic sitesLogic)
    {
        _actionCenter = actionCenter;
        _sitesLogic = sitesLogic;
    }

    public IReadOnlyList<ClientApp> Apps => _sitesLogic.ClientAppSource.GetApps();

    public void ParseEntitlementToken(Dictionary<string, SiteEntitlements> siteEntitlements)
    {
        // The app id is "site/entitlement/uri". The same shortcut listed twice under one
        // entitlement of one site yields one app; the first is kept.
        var apps = siteEntitlements
            .SelectMany(site => site.Value.Entitlements.SelectMany(entitlement => entitlement.AppShortcuts.Select(uri =>
                new ClientApp($"{site.Key}/{entitlement.Name}/{uri}", entitlement.Name, site.Key, uri))))
            .DistinctBy(app => app.Id)
            .ToList();
        Log.Info($"Client apps in the entitlements: {apps.Count}");
        _sitesLogic.ClientAppSource.SetEntitledApps(apps);
    }

    public bool Launch(string id)
    {
        var app = Apps.FirstOrDefault(a => a.Id == id);
        if (app == null)
        {
            Log.Warn($"Client app '{id}' is not on offer.");
            return false;
        }

        // The start is announced before the app is queued, so the action center sees it before the
        // finish that ProcessAsync reports.
        _actionCenter.AppShortcutStarted(app.Id, app.Uri, app.SiteId);
        lock (_pending)
        {
            _pending.Add(app);
        }
        return true;
    }

    /// <summary>
    /// A null id cancels every pending launch.
    /// </summary>
    public void Cancel(string? id)
    {
        lock (_pending)
        {
            _pending.RemoveAll(app => id == null || app.Id == id);
        }
        _actionCenter.AppShortcutCancelled(id);
    }

    public Task ProcessAsync()
    {
        List<ClientApp> ready;
        lock (_pending)
        {
            // Apps whose site is up are taken off the list inside the lock. They are opened
            // outside it, so a slow shell start never holds the lock. Apps for sites that are down
            // wait for a later call.
            ready = _pending.Where(app => _sitesLogic.IsSiteUp(app.SiteId)).ToList();
            _pending.RemoveAll(ready.Contains);
        }

        foreach (var app in ready)
        {
            _actionCenter.AppShortcutFinished(app.Id, Open(app));
        }
        return Task.CompletedTask;
    }

    private static bool Open(ClientApp app)
    {
        try
        {
            // UseShellExecute opens the URI with the system's handler for its scheme. Start may
            // return no process, and that still counts as launched.
            using var process = Process.Start(new ProcessStartInfo(app.Uri) { UseShellExecute = true });
            Log.Info($"Client app '{app.Name}' launched.");
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Log.Warn($"Client app '{app.Name}' could not be launched: {e.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        // Drops pending launches first, then empties the entitled apps, so Apps offers nothing
        // afterwards.
        Cancel(null);
        _sitesLogic.ClientAppSource.SetEntitledApps(new List<ClientApp>());
    }
}
