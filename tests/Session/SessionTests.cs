using System.Reflection;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Utility.Json;
using Xunit;

namespace Client.Tests.Session;

public class SessionTests
{
    /// <summary>
    /// 64 characters, the length of a SHA-256 thumbprint in hex. Shorter values are rejected.
    /// </summary>
    private static readonly string Ca = new('c', 64);

    /// <summary>
    /// Records passes, disposal and offered configuration updates. It never connects.
    /// </summary>
    private class FakeSession(Profile profile) : ISessionLogic
    {
        public List<ProfileConfigurationUpdateConsumable> Offered { get; } = new();
        public int Passes { get; private set; }
        public bool Disposed { get; private set; }
        public ConnectionStatus ConnectionStatus => ConnectionStatus.Disconnected;
        public bool IsSuspended => false;
        public Profile Profile { get; } = profile;
        public DateTimeOffset UnavailableAt { get; set; }
        public ControllerDefinedClientSettings? ClientSettings => null;
        public string? HelpUrl => null;
        public Task ProcessAsync(Time currentTime) { Passes++; return Task.CompletedTask; }
        public Task SuspendAsync(bool byPolicy = false) => Task.CompletedTask;
        public void Resume() { }
        public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null) { }
        public void ClearLoginErrorMessage() { }
        public void PortalBannerShown() { }
        /// <summary>
        /// The apply callback is stored instead of run, so the test decides whether and when to
        /// apply.
        /// </summary>
        public Task HandleProfileConfigurationChangedAsync(Func<Task> apply) { Offered.Add(new(apply)); return Task.CompletedTask; }
        public void LogExtraInfo(string systemTempDir) { }
        public void Dispose() => Disposed = true;
    }

    private static string Link(string name, int port, string? group = null) =>
        $"https://127.0.0.1:{port}/?idp=local&ca={Ca}&name={name}" + (group == null ? "" : $"&group={group}");

    /// <summary>
    /// Passing an existing folder opens a second app on the same files. Sessions are kept in
    /// creation order.
    /// </summary>
    private static (StatusProvider, ISettingsManager, SessionCollectionLogic, List<FakeSession>) NewApp(ClientType clientType = ClientType.Desktop, string? folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsManager(folder);
        var storage = new SecureStorage(folder);
        var config = new AppConfiguration(settings, storage, new NullPlatformTools());
        var statusProvider = new StatusProvider(new AppSettings(new Setup(settings, storage)) { ClientType = clientType }, config);
        var sessions = new List<FakeSession>();
        var collection = new SessionCollectionLogic(statusProvider, profile =>
        {
            sessions.Add(new FakeSession(profile));
            return Task.FromResult<ISessionLogic>(sessions[^1]);
        });
        return (statusProvider, settings, collection, sessions);
    }

    /// <summary>
    /// Time is always 0, since these tests do not depend on the clock.
    /// </summary>
    private static Task PassAsync(BusinessLogic logic) => (Task)typeof(BusinessLogic)
        .GetMethod("ProcessAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(logic, [new Time(0)])!;

    /// <summary>
    /// Private state fields are read as strings, or null when unset.
    /// </summary>
    private static string? Field(BusinessLogic logic, string name) =>
        typeof(BusinessLogic).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(logic)?.ToString();

    [Fact]
    public async Task BusinessLogicMovesIdleSetupProfileOnlyAlongItsTransitions()
    {
        var (statusProvider, settings, collection, sessions) = NewApp();
        // Without waitForReady the logic stays idle until Ready is called.
        var logic = BusinessLogic.Create(statusProvider.SetupLogic, statusProvider, collection, 0, waitForReady: false);
        var states = new List<StateContract>();
        statusProvider.OnStateChanged += states.Add;

        statusProvider.SetupLogic.AddProfileFromLink(Link("Office", 8443));
        await PassAsync(logic);
        Assert.Equal("idle", Field(logic, "_internalState"));

        statusProvider.Ready(new ReadyParams { AutoLogin = true });
        // Ready only queues setup; the move happens on the next pass.
        Assert.Equal(("idle", "setup"), (Field(logic, "_internalState"), Field(logic, "_queuedState")));
        await PassAsync(logic);
        Assert.Equal("profile", Field(logic, "_internalState"));
        Assert.Empty(sessions);
        // The session is created one pass after entering profile, and gets its first pass in that
        // same pass.
        await PassAsync(logic);
        Assert.Equal(1, Assert.Single(sessions).Passes);

        var sent = states.Count;
        // Running setup while already in the profile state sends no state.
        await logic.ProcessSetupAsync(new Time(0));
        Assert.Equal(sent, states.Count);

        // Removing the only profile queues setup instead of switching at once.
        Assert.True(statusProvider.SetupLogic.RemoveProfile("Office"));
        Assert.Equal(("profile", "setup"), (Field(logic, "_internalState"), Field(logic, "_queuedState")));
        await PassAsync(logic);
        Assert.Equal("setup", Field(logic, "_internalState"));
        Assert.False(statusProvider.GetCurrentState().SetupCreated);
        sent = states.Count;
        await logic.WaitForReady();
        // Waiting for ready while in setup sends no state either.
        Assert.Equal(sent, states.Count);

        statusProvider.SetupLogic.AddProfileFromLink(Link("Home", 9443));
        // Adding a profile while in setup queues nothing. Two passes follow: setup to profile,
        // then session creation.
        Assert.Null(Field(logic, "_queuedState"));
        await PassAsync(logic);
        await PassAsync(logic);
        Assert.True(sessions[0].Disposed);
        Assert.Equal("Home", sessions[1].Profile.Name);

        settings.Profile = null;
        // Clearing the profile disposes the session and queues setup within one pass. Two more
        // passes recreate Home.
        await PassAsync(logic);
        Assert.Equal(("profile", "setup"), (Field(logic, "_internalState"), Field(logic, "_queuedState")));
        Assert.True(sessions[1].Disposed);
        Assert.Null(statusProvider.CurrentSession);
        await PassAsync(logic);
        await PassAsync(logic);
        Assert.Equal("Home", statusProvider.CurrentSession!.Profile.Name);
    }

    [Fact]
    public async Task ProfileLinksAddAndSelectProfilesAndGroupsFailOverToTheNextAvailableMember()
    {
        var (statusProvider, settings, collection, sessions) = NewApp();
        var setupLogic = statusProvider.SetupLogic;
        // Plain http links are rejected.
        Assert.Throws<FormatException>(() => setupLogic.AddProfileFromLink($"http://127.0.0.1/?idp=local&ca={Ca}&name=A"));
        Assert.Throws<FormatException>(() => setupLogic.AddProfileFromLink("https://127.0.0.1/?idp=local&ca=12&name=A"));

        // Only the first CA character is uppercased. The stored fingerprint is lowercase, and the
        // URL gains a trailing slash.
        var office = setupLogic.AddProfileFromLink(Link("Office", 8443).Replace("ca=c", "ca=C"));
        Assert.Equal(("https://127.0.0.1:8443/", "local", Ca), (office.ControllerUrl.ToString(), office.IdentityProviderName, office.CaFingerprint));
        Assert.Equal("Office", setupLogic.SelectedProfile!.Name);

        setupLogic.AddProfileFromLink(Link("East", 1001, "HQ"), select: false);
        setupLogic.AddProfileFromLink(Link("West", 1002, "HQ"), select: false);
        Assert.True(setupLogic.SelectProfile("HQ"));
        // A group is selectable by name, but its members are not.
        Assert.False(setupLogic.SelectProfile("East"));
        // A setup reloaded from the same files keeps profile order and group member order.
        var reloaded = new Setup(settings, new SecureStorage(Path.GetDirectoryName(settings.ScriptsPath)!));
        Assert.Equal(new[] { "Office", "HQ" }, reloaded.Names);
        Assert.Equal(new[] { "East", "West" }, reloaded.Members("HQ").Select(p => p.Name));

        Assert.True(await collection.ProcessAsync(new Time(0)));
        Assert.True(statusProvider.IsProfileGroup);
        Assert.False(statusProvider.IsSessionFallback());
        sessions[0].UnavailableAt = DateTimeOffset.UtcNow;
        // The earliest mark across members. West is still unmarked (MinValue), so the result is
        // MinValue.
        Assert.Equal(DateTimeOffset.MinValue, statusProvider.GetFirstUnavailableAtInGroup());
        // With East marked, the refresh selects West. The next pass disposes East's session and
        // records a failover.
        await setupLogic.RefreshSelectedProfileAsync();
        await collection.ProcessAsync(new Time(1));
        Assert.Equal("West", statusProvider.CurrentSession!.Profile.Name);
        Assert.True(sessions[0].Disposed);
        Assert.True(statusProvider.IsSessionFallback());
        Assert.Equal(ProfileSwitching.Failover, statusProvider.AppSettings.LastProfileSwitch!.SwitchingStatus);

        sessions[1].UnavailableAt = DateTimeOffset.UtcNow.AddSeconds(1);
        // Both are now marked: East at now and West one second later. The earliest, East's, is
        // returned.
        Assert.Equal(sessions[0].UnavailableAt, statusProvider.GetFirstUnavailableAtInGroup());
        await setupLogic.RefreshSelectedProfileAsync();
        // With every member unavailable, the one marked earliest is selected.
        Assert.Equal("East", setupLogic.SelectedProfile!.Name);

        setupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        Assert.Equal(DateTimeOffset.MinValue, statusProvider.GetFirstUnavailableAtInGroup());
    }

    [Fact]
    public async Task PushedProfileConfigurationIsAppliedWhenForcedElseOfferedOnce()
    {
        var (statusProvider, settings, collection, sessions) = NewApp();
        var office = statusProvider.SetupLogic.AddProfileFromLink(Link("Office", 8443));
        await collection.ProcessAsync(new Time(0));
        var controlled = new ProfileSettingsContract { ControlledByAdmin = true };

        await statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(controlled, office.Collective, false);
        // Two non-forced notifications offer the update once and store nothing until it is
        // applied.
        await statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(controlled, office.Collective, false);
        Assert.Null(settings.ProfilesControlledByAdminCollectives);
        await Assert.Single(sessions[0].Offered).ApplyAsync();
        Assert.True(statusProvider.GetCurrentState().Profiles.Single().ControlledByAdmin);
        // A profile controlled by the admin cannot be removed.
        Assert.False(statusProvider.SetupLogic.RemoveProfile("Office"));

        // A forced update is applied without a new offer. It leaves the collective list empty
        // rather than null.
        await statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(null, office.Collective, true);
        Assert.Single(sessions[0].Offered);
        Assert.Empty(settings.ProfilesControlledByAdminCollectives!);

        // A headless client applies the update directly and never offers it.
        var (headless, _, headlessCollection, headlessSessions) = NewApp(ClientType.Headless);
        headless.SetupLogic.AddProfileFromLink(Link("Office", 8443));
        await headlessCollection.ProcessAsync(new Time(0));
        await headless.NotifyOnProfileConfigurationsUpdatedAsync(controlled, office.Collective, false);
        Assert.Empty(headlessSessions[0].Offered);
        Assert.True(headless.GetCurrentState().Profiles.Single().ControlledByAdmin);
    }

    [Fact]
    public void ManagedAppConfigGivesDefaultProfilesAndClaimsAndMessagesOfTheDayStayConfirmed()
    {
        var (statusProvider, settings, _, _) = NewApp();
        settings.ControllerUrl = new Uri(Link("Old", 7443));
        // A legacy controller URL is what makes a migration pending.
        Assert.True(statusProvider.SetupLogic.WillMigrate);
        // ag_url holds two links separated by ';'. "TRUE" is read as true, and keys that are not
        // recognised become device claims.
        var config = new Dictionary<string, string>
        {
            ["ag_url"] = Link("First", 8443) + ";" + Link("Second", 9443),
            ["ag_use_safari_for_external_authentication"] = "TRUE",
            ["department"] = "sales"
        }.ToJson();

        settings.ProcessManagedAppConfig(config);
        Assert.Equal(2, settings.DefaultProfiles.Count);
        Assert.True(settings.UseSafariForAuthentication);
        Assert.NotNull(settings.ControllerUrl);
        Assert.Equal(new Dictionary<string, object> { ["department"] = "sales" }, settings.ManagedAppConfigDeviceClaims());

        settings.DefaultProfiles = new List<string>();
        settings.ProcessManagedAppConfig(config);
        // Processing the same config again, not enforced, leaves the emptied list alone.
        Assert.Empty(settings.DefaultProfiles);
        // Enforced config that is not JSON leaves the stored config unchanged.
        settings.ProcessManagedAppConfig("not json", enforced: true);
        Assert.Equal(config, settings.ManagedAppConfig);
        // Enforcing the config again restores the defaults and persists them.
        settings.ProcessManagedAppConfig(config, enforced: true);
        ISettingsManager reopened = new SettingsManager(Path.GetDirectoryName(settings.ScriptsPath)!);
        Assert.Equal(2, reopened.DefaultProfiles.Count);

        settings.ControllerUrl = new Uri(Link("Old", 7443));
        // Migration puts the legacy profile first, ahead of the defaults, and selects it.
        Assert.True(statusProvider.SetupLogic.Process(new Time(0)));
        Assert.False(statusProvider.SetupLogic.WillMigrate);
        Assert.Equal(new[] { "Old", "First", "Second" }, statusProvider.AppSettings.Setup.Names);
        Assert.Equal("Old", statusProvider.SetupLogic.SelectedProfile!.Name);
        // A removed default profile is not added back by the next Process.
        Assert.True(statusProvider.SetupLogic.RemoveProfile("First") && statusProvider.SetupLogic.Process(new Time(0)));
        Assert.Equal(new[] { "Old", "Second" }, statusProvider.AppSettings.Setup.Names);
        settings.DefaultProfiles = new List<string>();
        settings.ControllerUrl = new Uri(Link("Older", 6443));
        // A fresh app on the same files migrates the new legacy URL alongside the existing
        // profiles. Order is not pinned, hence the sort.
        var (started, _, _, _) = NewApp(folder: Path.GetDirectoryName(settings.ScriptsPath));
        Assert.True(started.SetupLogic.Process(new Time(0)));
        Assert.Equal(new[] { "First", "Old", "Older", "Second" }, started.AppSettings.Setup.Names.Order());

        var actionCenter = new ActionCenter();
        actionCenter.OnMessageOfTheDayConfirmed += settings.AddOrUpdateConfirmedMessageOfTheDay;
        Assert.False(settings.IsConfirmedMessageOfTheDay("127.0.0.1", "Welcome"));
        // Confirmations are kept per host and message, and persisted.
        actionCenter.ConfirmMessageOfTheDay("127.0.0.1", "Welcome");
        actionCenter.ConfirmMessageOfTheDay("other", "Hello");
        reopened = new SettingsManager(Path.GetDirectoryName(settings.ScriptsPath)!);
        Assert.True(reopened.IsConfirmedMessageOfTheDay("127.0.0.1", "Welcome"));
        // A changed message from the same host counts as unconfirmed.
        Assert.False(reopened.IsConfirmedMessageOfTheDay("127.0.0.1", "Changed"));
    }
}
