namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The controller's client settings as the UI reads them: what to show, and the policy toggles
/// (null where the controller leaves the choice to the user).
/// </summary>
public class UiControllerSettingsContract
{
    public bool ShowEntitlements { get; set; }
    public bool ShowAddAndRemoveProfiles { get; set; }
    public bool ShowQuit { get; set; }
    public bool ShowSignOut { get; set; }
    public bool ShowSuspendAndResume { get; set; }
    public bool ShowNewUserOnboarding { get; set; }
    public AttentionLevelSetting AttentionLevel { get; set; }
    public bool? AutoStart { get; set; }
    public bool? SamlAutoSignIn { get; set; }
    public bool? KeepMeSignedIn { get; set; }

    public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings)
    {
        if (settings == null)
        {
            return null;
        }

        return new UiControllerSettingsContract
        {
            ShowEntitlements = settings.ListEntitlements == ShowOrHide.Show,
            ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles == ShowOrHide.Show,
            ShowQuit = settings.Quit == ShowOrHide.Show,
            ShowSignOut = settings.SignOut == ShowOrHide.Show,
            ShowSuspendAndResume = settings.SuspendAndResume == ShowOrHide.Show,
            ShowNewUserOnboarding = settings.NewUserOnboarding == ShowOrHide.Show,
            AttentionLevel = settings.AttentionLevel,
            AutoStart = ToBool(settings.AutoStart),
            SamlAutoSignIn = ToBool(settings.SamlAutoSignIn),
            KeepMeSignedIn = ToBool(settings.KeepMeSignedIn)
        };
    }

    private static bool? ToBool(Toggle toggle) => toggle == Toggle.Not_Set ? null : toggle == Toggle.Enabled;
}
