using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Where the UI's answers that concern the whole session arrive: app shortcuts it launches (by id,
/// from start to result) and messages of the day it confirms.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly Dictionary<string, (string Uri, string Source)> _launching = new();
    private readonly object _lock = new();

    public event Action<string, string, bool>? OnAppShortcutLaunched;

    public event Action<string, string>? OnMessageOfTheDayConfirmed;

    public void AppShortcutStarted(string id, string uri, string source)
    {
        lock (_lock)
        {
            _launching[id] = (uri, source);
        }
    }

    /// <summary>
    /// Reports the result of a shortcut started before; an unknown id (cancelled, or from before a
    /// sign-out) is ignored.
    /// </summary>
    public void AppShortcutFinished(string id, bool succeeded)
    {
        (string Uri, string Source) shortcut;
        lock (_lock)
        {
            if (!_launching.Remove(id, out shortcut))
            {
                Log.Debug($"No app shortcut '{id}' is being launched");
                return;
            }
        }

        OnAppShortcutLaunched?.Invoke(shortcut.Uri, shortcut.Source, succeeded);
    }

    /// <summary>
    /// Forgets one shortcut being launched, or all of them when no id is given.
    /// </summary>
    public void AppShortcutCancelled(string? id)
    {
        lock (_lock)
        {
            if (id == null)
            {
                _launching.Clear();
            }
            else
            {
                _launching.Remove(id);
            }
        }
    }

    public void ConfirmMessageOfTheDay(string collective, string message) =>
        OnMessageOfTheDayConfirmed?.Invoke(collective, message);

    public void CleanUp() => AppShortcutCancelled(null);
}
