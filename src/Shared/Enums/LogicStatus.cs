namespace Shared.Enums;

/// <summary>
/// Working is first, so it is the default value of a LogicStatus field.
/// </summary>
public enum LogicStatus
{
    Working,
    Online
}
