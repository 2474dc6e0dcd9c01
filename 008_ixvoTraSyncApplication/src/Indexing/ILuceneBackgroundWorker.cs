/*
 * Splits the Lucene worker in two. The non-generic part handles storage-wide work: merging
 * segments, purging stale indices and deleting indexes under a path. The generic part queues
 * single records of one index type for insert or delete. Every method returns void, so callers
 * cannot await the outcome.
 */
using Serilog;

using System.Reactive.Concurrency;
using System.Reactive.Subjects;

using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Writers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing;

internal interface ILuceneBackgroundWorker : IIndexManager
{
    void RequestMergeSegments();
    void PurgeStaleIndicesForStorage(StorageScanOptions storageScanOptions);
    void DeleteIndexesOnPath(Guid storageId, string path);
}

internal interface ILuceneBackgroundWorker<TIndex> : ILuceneBackgroundWorker where TIndex : BaseIndex
{
    void EnqueueIndexForInsert(TIndex index);
    void EnqueueIndexForDelete(TIndex index);
}
