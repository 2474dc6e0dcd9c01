using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Indexing.Watchers;

/// <summary>
/// Keeps the storage watchers reconciled across storage
/// add/remove/update events from the server
/// </summary>
public interface IStorageWatcherService
{
    /// <summary>
    /// Refreshes all subscribed storages from the API, reconciling watcher set
    /// on changes: added, removed, updated.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Spawns watchers for any active storages that are missing one.
    /// </summary>
    Task RecoverMissingWatchersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Watcher kinds; one watches folders, the other messages.
/// </summary>
internal enum StorageWatcherType
{
    Folder,
    Message,
}
