/*
 * Reads storages, either one by id or as lists, and adds or removes entries in a storage cache.
 * The single lookup may return null.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Storages;

public interface IStoragesService
{
    /// <summary>
    /// Fetches a single storage by ID.
    /// </summary>
    Task<StorageDto?> GetStorage(Guid storageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// refresh defaults to false here and on GetScannableStorages.
    /// </summary>
    Task<IReadOnlyCollection<StorageDto>> GetStorages(bool refresh = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an indexed list, unlike GetStorages, which returns a collection.
    /// </summary>
    Task<IReadOnlyList<StorageDto>> GetScannableStorages(bool refresh = false, CancellationToken cancellationToken = default);

    Task AddCachedStorage(StorageDto storage, CancellationToken cancellationToken = default);

    Task RemoveCachedStorage(Guid storageId, CancellationToken cancellationToken = default);
}
