/*
 * Measures time as whole seconds on one process-wide Stopwatch, so values only move forward and
 * ignore changes to the system clock. Time is a point and TimePassed a span; adding a span to a
 * point gives a new point. Comparisons go by Seconds alone.
 */
using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time, in whole seconds since the process started.
/// </summary>
public readonly record struct Time(long Seconds) : IComparable<Time>
{
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    /// <summary>
    /// The cast cuts off the fraction: 2.9 seconds since start gives Time(2), so two reads within
    /// the same second are equal.
    /// </summary>
    public static Time GetTimeInSecondsSinceStart() => new((long)SinceStart.Elapsed.TotalSeconds);

    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);
    public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;
    public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;
    public static bool operator >(Time left, Time right) => left.Seconds > right.Seconds;
    public static bool operator <(Time left, Time right) => left.Seconds < right.Seconds;

    public int CompareTo(Time other) => Seconds.CompareTo(other.Seconds);

    public override string ToString() => $"{Seconds}s";
}

/// <summary>
/// A span of time in whole seconds.
/// </summary>
public readonly record struct TimePassed(long Seconds)
{
    public static explicit operator TimePassed(int seconds) => new(seconds);
}

public enum LogicStatus
{
    None,
    Working,
    Idle
}
