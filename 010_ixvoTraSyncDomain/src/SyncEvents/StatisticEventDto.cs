/*
 * Event counts for today, the week and the month, plus a per-month average.
 */
namespace ixvoTra.Sync.Domain.SyncEvents;

public class StatisticEventDto
{
    public int TodayCount { get; set; }
    public int MonthCount { get; set; }
    public int WeekCount { get; set; }
    public int AveragePerMonth { get; set; }
}
