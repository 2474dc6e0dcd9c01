/*
 * Adds a snapshot time and optional before-time and before-id values for paging.
 */
namespace ixvoTra.Sync.Domain.SyncEvents;

public class GetRecentEventsPageDto : GetRecentEventsDto
{
    public DateTime SnapshotTime { get; set; }

    public DateTime? BeforeTime { get; set; }

    public Guid? BeforeId { get; set; }
}
