using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>
/// Keeps one session, for the selected profile (for a profile group, the member in use): opens it
/// through createSession, replaces it when the selection moves and closes it when there is none.
/// </summary>
public class SessionCollectionLogic(StatusProvider statusProvider, Func<Profile, Task<ISessionLogic>> createSession) : IDisposable
{
    private ISessionLogic? _session;

    /// <summary>
    /// Runs the session of the selected profile; false when no profile is selected.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        var profile = statusProvider.SetupLogic.SelectedProfile;
        if (profile == null)
        {
            CloseSession();
            return false;
        }

        if (_session?.Profile != profile)
        {
            var previous = _session?.Profile;
            CloseSession();
            Log.Info($"Opening the session of profile {profile.ToLogString()}");
            _session = await createSession(profile);
            _session.UnavailableAt = profile.UnavailableAt;
            statusProvider.CurrentSession = _session;
            if (previous != null)
            {
                var failover = previous.Group != null && previous.Group == profile.Group;
                statusProvider.AppSettings.LastProfileSwitch = new SwitchingProfileInformation
                {
                    SwitchingStatus = failover ? ProfileSwitching.Failover : ProfileSwitching.Manual,
                    Timestamp = DateTimeOffset.UtcNow
                };
            }

            statusProvider.SendCurrentState();
        }

        await _session.ProcessAsync(currentTime);
        return true;
    }

    public void Dispose()
    {
        CloseSession();
        GC.SuppressFinalize(this);
    }

    private void CloseSession()
    {
        if (_session == null)
        {
            return;
        }

        Log.Info($"Closing the session of profile {_session.Profile.ToLogString()}");
        _session.Profile.UnavailableAt = _session.UnavailableAt;
        statusProvider.CurrentSession = null;
        statusProvider.RemovePendingConsumerActions(_ => true);
        _session.Dispose();
        _session = null;
    }
}
