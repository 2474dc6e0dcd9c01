using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

/// <summary>
/// This factory should handle propagation of entries flag along with number of enumaerators and
/// processors used for directories and email items. This functionality is supposed to be exposed
/// via single API resolving "IEntriesEnumerator" issue
/// </summary>
internal interface IEntriesEnumeratorFactory
{
    /// <summary>
    /// Enumerates folder and message entries of one storage as a single async stream.
    /// </summary>
    IAsyncEnumerable<BaseIndex> RecursiveEnumerate(StorageScanOptions scanOptions, CancellationToken cancellationToken = default);
}
