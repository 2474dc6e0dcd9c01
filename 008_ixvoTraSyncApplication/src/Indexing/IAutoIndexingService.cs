using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Indexing;

/// <summary>
/// Defines operations for managing auto indexing jobs associated with storages.
/// </summary>
public interface IAutoIndexingService
{
    /// <summary>
    /// Schedules the auto indexing job for one storage.
    /// </summary>
    Task ScheduleJob(StorageDto storage);

    /// <summary>
    /// Schedules jobs for each storage in the list.
    /// </summary>
    Task ScheduleJobs(IReadOnlyList<StorageDto> storages);

    /// <summary>
    /// Removes all auto indexing jobs, for every storage.
    /// </summary>
    Task DeleteJobs();
}
