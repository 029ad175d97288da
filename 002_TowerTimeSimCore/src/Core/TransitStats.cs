namespace TowerTime.SimCore.Core;

/// <summary>Queue length and wait estimates for one transit stop. Read-only, tiny struct.</summary>
public readonly struct TransitStats
{
    public readonly int QueueLength;
    /// <summary>
    /// EstWaitTicks is the estimate made at dispatch; RecentAvgWaitTicks is what carried people
    /// actually waited.
    /// </summary>
    public readonly int EstWaitTicks;
    /// <summary>Rolling average of carried members' actual wait ticks (the dispatch-time estimate's companion).</summary>
    public readonly int RecentAvgWaitTicks;

    public TransitStats(int queueLength, int estWaitTicks, int recentAvgWaitTicks)
    {
        QueueLength = queueLength;
        EstWaitTicks = estWaitTicks;
        RecentAvgWaitTicks = recentAvgWaitTicks;
    }
}
