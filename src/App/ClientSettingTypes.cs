namespace Shared.Client.App;

/// <summary>
/// A policy switch pushed by the controller; Not_Set leaves the local choice in force.
/// </summary>
public enum Toggle
{
    Not_Set,
    Enabled,
    Disabled
}

public enum ShowOrHide
{
    Show,
    Hide
}

public enum AttentionLevelSetting
{
    Normal,
    Low,
    Silent
}

/// <summary>
/// Why the session moved to another profile: the user chose one, or a profile-group member failed
/// over to the next.
/// </summary>
public enum ProfileSwitching
{
    Manual,
    Failover
}

public class TimeoutSettings
{
    /// <summary>
    /// Seconds a fresh sign-in may show Connecting before it is shown as Connected anyway.
    /// </summary>
    public int ConnectingStatusTimeout { get; set; } = 30;
}
