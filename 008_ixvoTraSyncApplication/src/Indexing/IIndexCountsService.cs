using ixvoTra.Sync.Application.Indexing.Models;

namespace ixvoTra.Sync.Application.Indexing;

/// <summary>
/// Reports how many index entries exist, grouped per storage.
/// </summary>
public interface IIndexCountsService
{
    /// <summary>
    /// Get Index counts of specified storages.
    /// </summary>    
    Task<IndexCountsPerStorage> GetIndexCounts(Guid[] storageIds, CancellationToken cancellationToken = default);
}
