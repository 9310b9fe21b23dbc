/*
 * Carries the settings a controller imposes on the client UI as values fixed at initialization,
 * except NewUserOnboarding, which stays settable afterwards.
 */
namespace Shared.Client.App;

public class ControllerDefinedClientSettings
{
    public ShowOrHide ListEntitlements { get; init; }
    public AttentionLevelSetting AttentionLevel { get; init; }
    public Toggle AutoStart { get; init; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
    public Toggle SamlAutoSignIn { get; init; }
    public Toggle KeepMeSignedIn { get; init; }
    public ShowOrHide Quit { get; init; }
    public ShowOrHide SignOut { get; init; }
    public ShowOrHide SuspendAndResume { get; init; }
    public ShowOrHide NewUserOnboarding { get; set; }

    /// <summary>
    /// Lists every property as name: value in declaration order, so the whole object reads as one
    /// string.
    /// </summary>
    public override string ToString() =>
        $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
}
