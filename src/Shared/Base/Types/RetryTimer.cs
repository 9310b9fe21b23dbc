namespace Shared.Base.Types;

/// <summary>
/// An Inactive timer counts as timed out at once; a Normal one after <see cref="Timeout"/>
/// seconds from its last restart.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal
    }

    private readonly Behavior _initialBehavior;
    private Behavior _behavior;
    private double _startedAt;
    private double _buffer;

    public RetryTimer(double timeoutSeconds, Behavior behavior = Behavior.Normal)
    {
        Timeout = timeoutSeconds;
        _initialBehavior = behavior;
        _behavior = behavior;
    }

    public double Timeout { get; set; }

    public int RetryCount { get; private set; }

    public bool HasTimedOut(Time currentTime) =>
        _behavior == Behavior.Inactive || currentTime.Seconds - _startedAt >= Timeout + _buffer;

    public void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        _behavior = behavior;
        _startedAt = currentTime.Seconds;
        _buffer = 0;
        RetryCount++;
        OnRestart();
    }

    public virtual void Reset()
    {
        _behavior = _initialBehavior;
        _buffer = 0;
        RetryCount = 0;
    }

    public void AddTimeoutBuffer(double seconds) => _buffer += seconds;

    protected virtual void OnRestart()
    {
    }
}

/// <summary>
/// Doubles its timeout at each restart, from min up to max; a reset brings it back to min.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly double _min;
    private readonly double _max;

    public RetryTimerIncreasing(double min, double max, Behavior behavior) : base(min, behavior)
    {
        _min = min;
        _max = max;
    }

    public override void Reset()
    {
        base.Reset();
        Timeout = _min;
    }

    protected override void OnRestart()
    {
        if (RetryCount > 1)
        {
            Timeout = Math.Min(Timeout * 2, _max);
        }
    }
}
