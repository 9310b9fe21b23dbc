using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the session collection, the status provider and the UI's requests need of the session of
/// the selected profile.
/// </summary>
public interface ISessionLogic : IDisposable
{
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    Profile Profile { get; }
    DateTimeOffset UnavailableAt { get; set; }
    ControllerDefinedClientSettings? ClientSettings { get; }
    string? HelpUrl { get; }

    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage? errorMessage = null);
    void ClearLoginErrorMessage();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    void LogExtraInfo(string systemTempDir);
}
