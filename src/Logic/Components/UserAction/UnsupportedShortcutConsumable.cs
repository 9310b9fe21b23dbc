using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Tells the user that an app shortcut from the given source could not be opened on this device.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
