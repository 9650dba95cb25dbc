namespace Shared.Base.Types;

/// <summary>
/// Paces repeated work. An inactive timer has always timed out; a restarted timer times out once its
/// timeout has passed since the restart.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Normal,
        Inactive
    }

    private Time _deadline;

    public RetryTimer(TimePassed timeout, Behavior behavior = Behavior.Normal)
    {
        Timeout = timeout;
        TimeoutBehavior = behavior;
        _deadline = Time.GetTimeInSecondsSinceStart() + timeout;
    }

    public RetryTimer(int timeoutSeconds) : this((TimePassed)timeoutSeconds)
    {
    }

    protected TimePassed Timeout { get; set; }

    public Behavior TimeoutBehavior { get; set; }

    public bool HasTimedOut(Time currentTime)
        => TimeoutBehavior == Behavior.Inactive || currentTime >= _deadline;

    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        TimeoutBehavior = behavior;
        _deadline = currentTime + Timeout;
    }

    /// <summary>
    /// Makes the timer time out now.
    /// </summary>
    public virtual void Reset()
    {
        _deadline = Time.GetTimeInSecondsSinceStart();
    }

    /// <summary>
    /// Moves the coming timeout later by the given time.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed buffer)
    {
        _deadline += buffer;
    }
}

/// <summary>
/// Doubles the timeout on every restart, from the minimum up to the maximum; a reset returns it to
/// the minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly int _minSeconds;
    private readonly int _maxSeconds;

    public RetryTimerIncreasing(int minSeconds, int maxSeconds, Behavior behavior)
        : base((TimePassed)minSeconds, behavior)
    {
        _minSeconds = minSeconds;
        _maxSeconds = maxSeconds;
    }

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        base.RestartTimer(currentTime, behavior);
        Timeout = new TimePassed(Math.Min(Timeout.Seconds * 2, _maxSeconds));
    }

    public override void Reset()
    {
        base.Reset();
        Timeout = (TimePassed)_minSeconds;
    }
}
