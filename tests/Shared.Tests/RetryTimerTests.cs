/*
 * Checks RetryTimer and RetryTimerIncreasing against fixed Time values, so only the Reset test
 * depends on the real clock. With Inactive behavior, a timer reports a timeout until RestartTimer
 * starts a wait. The increasing timer doubles its wait on each restart, up to its maximum.
 */
using Shared.Base.Types;

namespace Shared.Tests;

public class RetryTimerTests
{
    private static readonly Time Start = new(1000);

    [Fact]
    public void RetryTimer_InactiveAlwaysTimesOutAndRestartWaitsTheTimeout()
    {
        var timer = new RetryTimer((TimePassed)30, RetryTimer.Behavior.Inactive);
        Assert.True(timer.HasTimedOut(Start));

        timer.RestartTimer(Start);
        // Restarted at 1000 with a 30 s timeout, the timer is still waiting at 1029 and times out
        // exactly at 1030.
        Assert.False(timer.HasTimedOut(new Time(1029)));
        Assert.True(timer.HasTimedOut(new Time(1030)));

        // Setting the behavior back to Inactive makes the timer report a timeout again, even at
        // the start time.
        timer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        Assert.True(timer.HasTimedOut(Start));
    }

    [Fact]
    public void RetryTimer_ResetTimesOutNowAndBufferDelaysIt()
    {
        var timer = new RetryTimer(30);
        var now = Time.GetTimeInSecondsSinceStart();
        Assert.False(timer.HasTimedOut(now));

        timer.Reset();
        Assert.True(timer.HasTimedOut(Time.GetTimeInSecondsSinceStart()));

        timer.AddTimeoutBuffer((TimePassed)3);
        Assert.False(timer.HasTimedOut(Time.GetTimeInSecondsSinceStart()));
        // Three seconds of buffer move the timeout from now to now plus 3.
        Assert.True(timer.HasTimedOut(Time.GetTimeInSecondsSinceStart() + (TimePassed)3));
    }

    [Fact]
    public void RetryTimerIncreasing_DoublesUpToMaxAndResetReturnsToMin()
    {
        var timer = new RetryTimerIncreasing(1, 4, RetryTimer.Behavior.Inactive);
        Assert.True(timer.HasTimedOut(Start));

        timer.RestartTimer(Start);
        // The waits double with each restart: 1 s, then 2 s, then 4 s for both the third and
        // fourth restart, because the maximum is 4.
        Assert.True(timer.HasTimedOut(new Time(1001)));
        timer.RestartTimer(Start);
        Assert.False(timer.HasTimedOut(new Time(1001)));
        Assert.True(timer.HasTimedOut(new Time(1002)));
        timer.RestartTimer(Start);
        timer.RestartTimer(Start);
        Assert.False(timer.HasTimedOut(new Time(1003)));
        Assert.True(timer.HasTimedOut(new Time(1004)));

        timer.Reset();
        // Reset brings the wait back to the 1 s minimum.
        timer.RestartTimer(Start);
        Assert.True(timer.HasTimedOut(new Time(1001)));
    }
}
