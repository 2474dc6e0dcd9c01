/*
 * Persistence contracts for sync events: a generic interface to insert, update and delete by ID,
 * and a message-event repository that adds paging, full listing, statistics for a set of users and
 * a day, and removal by age. TEvent is contravariant, so a repository for SyncEvent can be used
 * where one for SyncMessageEvent is expected.
 */
namespace ixvoTra.Sync.Domain.SyncEvents;

public interface ISyncEventRepository<in TEvent>
    where TEvent : SyncEvent
{
    Task InsertAsync(
        TEvent syncEvent,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        TEvent syncEvent,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default);
}

public interface ISyncMessageEventRepository : ISyncEventRepository<SyncMessageEvent>
{
    Task<IReadOnlyList<SyncMessageEvent>> GetPageAsync(
        GetRecentEventsPageDto dto,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SyncMessageEvent>> GetAllAsync(
        GetRecentEventsDto dto,
        CancellationToken cancellationToken = default);

    Task<StatisticEventDto> GetStatisticAsync(
        IReadOnlyList<Guid> userIds,
        DateTime today,
        CancellationToken cancellationToken = default);

    Task<int> DeleteOlderThanAsync(
        DateTime cutoffDate,
        CancellationToken cancellationToken = default);
}
