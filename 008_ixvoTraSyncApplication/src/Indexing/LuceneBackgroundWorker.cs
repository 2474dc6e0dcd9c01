using System.Threading.Channels;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Writers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing;

/// <summary>
/// The one place that writes an index kind. Callers queue work and return at once; the worker
/// takes the queue in order, writes consecutive inserts or deletes as one batch and commits after
/// each pass, so searchers see the changes after the commit.
/// </summary>
internal class LuceneBackgroundWorker<TIndex> : BackgroundService, ILuceneBackgroundWorker<TIndex>
    where TIndex : BaseIndex
{
    private const int MaxBatchSize = 1000;

    private readonly IWriter<TIndex> _writer;
    private readonly IStoragesService _storagesService;
    private readonly ILogger<LuceneBackgroundWorker<TIndex>> _logger;
    private readonly Channel<WorkItem> _queue = Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions { SingleReader = true });

    public LuceneBackgroundWorker(
        IWriter<TIndex> writer,
        IStoragesService storagesService,
        ILogger<LuceneBackgroundWorker<TIndex>> logger)
    {
        _writer = writer;
        _storagesService = storagesService;
        _logger = logger;
    }

    public void EnqueueIndexForInsert(TIndex index) => Enqueue(new WorkItem(WorkKind.Insert, index, null));

    public void EnqueueIndexForDelete(TIndex index) => Enqueue(new WorkItem(WorkKind.Delete, index, null));

    public void RequestMergeSegments() => Enqueue(_writer.MergeSegments);

    public void PurgeStaleIndicesForStorage(StorageScanOptions storageScanOptions)
    {
        // Entries the scan wrote carry its scan time; older ones of the storage (or of the scanned
        // path, when the scan covered one path) were not found again and are removed.
        var query = new BooleanQuery
        {
            { new TermQuery(new Term(BaseIndex.StorageIdFieldName, storageScanOptions.StorageId.ToString())), Occur.MUST },
            { NumericRangeQuery.NewInt64Range(BaseIndex.ScanTimeFieldName, null, storageScanOptions.ScanTime, true, false), Occur.MUST }
        };

        if (storageScanOptions.IsPathScoped)
        {
            query.Add(IndexQueries.CreatePathQuery(storageScanOptions.Path), Occur.MUST);
        }

        Enqueue(() => _writer.Remove(query));
    }

    public void DeleteIndexesOnPath(Guid storageId, string path) => Enqueue(() => _writer.Remove(IndexQueries.CreateSubtreeQuery(storageId, path)));

    public void RequestCheckStoragesActuality() => Enqueue(new WorkItem(WorkKind.Command, null, async () =>
    {
        var storages = await _storagesService.GetStorages();

        // Unknown list (not loaded yet or not reachable): nothing can be judged stale.
        if (storages is null)
        {
            return;
        }

        var query = new BooleanQuery { { new MatchAllDocsQuery(), Occur.MUST } };

        foreach (var storage in storages)
        {
            query.Add(new TermQuery(new Term(BaseIndex.StorageIdFieldName, storage.Id.ToString())), Occur.MUST_NOT);
        }

        _writer.Remove(query);
    }));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(stoppingToken))
            {
                await ProcessQueued();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);

        // What was queued before the stop is still written, also when the loop never got to run.
        while (_queue.Reader.TryPeek(out _))
        {
            await ProcessQueued();
        }
    }

    /// <summary>
    /// Takes up to MaxBatchSize queued items and commits them.
    /// </summary>
    private async Task ProcessQueued()
    {
        var batch = new List<TIndex>();
        var batchKind = WorkKind.Insert;
        var taken = 0;

        try
        {
            while (taken++ < MaxBatchSize && _queue.Reader.TryRead(out var item))
            {
                // A change of kind ends the batch, so the queue's order is kept.
                if (item.Kind != batchKind)
                {
                    WriteBatch(batch, batchKind);
                }

                if (item.Kind == WorkKind.Command)
                {
                    await item.Command!();
                    continue;
                }

                batchKind = item.Kind;
                batch.Add(item.Index!);
            }

            WriteBatch(batch, batchKind);
            _writer.Commit();
        }
        catch (Exception exception)
        {
            _logger.Error(exception, $"Index ({typeof(TIndex).Name}) write failed.");
        }
    }

    private void WriteBatch(List<TIndex> batch, WorkKind kind)
    {
        if (batch.Count == 0)
        {
            return;
        }

        if (kind == WorkKind.Insert)
        {
            _writer.Insert(batch);
        }
        else
        {
            _writer.Remove(batch);
        }

        batch.Clear();
    }

    private void Enqueue(Action command) => Enqueue(new WorkItem(WorkKind.Command, null, () =>
    {
        command();
        return Task.CompletedTask;
    }));

    private void Enqueue(WorkItem item) => _queue.Writer.TryWrite(item);

    private enum WorkKind
    {
        Insert,
        Delete,
        Command
    }

    private sealed record WorkItem(WorkKind Kind, TIndex? Index, Func<Task>? Command);
}
