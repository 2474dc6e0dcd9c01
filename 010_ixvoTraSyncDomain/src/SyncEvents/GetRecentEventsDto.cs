/*
 * Filter for recent sync events by user ids, optional path, subject, event-time array and status.
 */
namespace ixvoTra.Sync.Domain.SyncEvents;

public class GetRecentEventsDto
{
    public IReadOnlyList<Guid> UserIds { get; set; } = [];

    public string? Path { get; set; }

    public string? Subject { get; set; }

    public DateTime[]? EventTime { get; set; }

    public SyncEventStatus? EventStatus { get; set; }
}
