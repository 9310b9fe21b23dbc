namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IActionCenter
{
    event Action<string, string, bool>? OnAppShortcutLaunched;

    event Action<string, string>? OnMessageOfTheDayConfirmed;

    void CleanUp();
}
