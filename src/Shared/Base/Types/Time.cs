using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point on a monotonic clock, in seconds since the process started.
/// </summary>
public readonly record struct Time(double Seconds)
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static Time GetTimeInSecondsSinceStart() => new(Clock.Elapsed.TotalSeconds);
}
