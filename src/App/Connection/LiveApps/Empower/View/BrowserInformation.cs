namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The browser a web client runs in, as that client reports it in systemInformation.
/// </summary>
public class BrowserInformation
{
    public string? Name { get; init; }
    public string? Version { get; init; }
}
