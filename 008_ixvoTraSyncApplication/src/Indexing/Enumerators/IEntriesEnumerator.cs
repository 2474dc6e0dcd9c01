/*
 * Streams index records of one kind for a storage scan, given email folder paths; the out modifier
 * lets it stand in as an enumerator of BaseIndex.
 */
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal interface IEntriesEnumerator<out TIndex> where TIndex : BaseIndex
{
    IAsyncEnumerable<TIndex> RecursiveEnumerate(StorageScanOptions scanOptions,
        IReadOnlyList<string> emailFolderPaths,
        CancellationToken cancellationToken = default);
}
