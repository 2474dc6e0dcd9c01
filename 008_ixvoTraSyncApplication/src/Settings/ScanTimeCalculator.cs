namespace ixvoTra.Sync.Application.Settings;

/// <summary>
/// Works out the next time on a grid of interval steps that starts from today's start time.
/// </summary>
public static class ScanTimeCalculator
{
    /// <summary>
    /// Returns the next scan time aligned to:
    /// - The given start time (e.g., 00:30)
    /// - The given interval (e.g., 4h, 30m)
    /// - It is always in the future if is past, then adds the interval.
    /// </summary>
    public static DateTimeOffset GetNextScanTime(TimeSpan interval, TimeOnly start)
    {
        // A zero interval would divide by zero below, and a negative one would step backwards.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(interval, TimeSpan.Zero, nameof(interval));

        // Use local time for scheduling semantics
        var now = DateTimeOffset.Now;

        // Anchor: today at start time (00:30 today, for example)
        var anchor = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset)
                   + start.ToTimeSpan();

        // If anchor is still in the future, step back by whole intervals to the first time > now
        if (anchor > now)
        {
            return anchor.AddTicks(-((anchor - now).Ticks - 1) / interval.Ticks * interval.Ticks);
        }

        // Otherwise, advance by full intervals until we reach the first time > now
        var deltaTicks = (now - anchor).Ticks;
        var intervalTicks = interval.Ticks;

        // Number of whole intervals elapsed since anchor
        var stepsPassed = (deltaTicks + intervalTicks - 1) / intervalTicks; // ceiling division

        var candidate = anchor.AddTicks(stepsPassed * intervalTicks);

        // Just in case of a weird boundary issue, ensure strictly future
        if (candidate <= now)
        {
            candidate = candidate.Add(interval);
        }

        return candidate;
    }
}
