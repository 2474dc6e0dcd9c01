/*
 * Runs one automatic, partial scan of a storage in the requested scan mode. Afterwards it asks
 * every registered Lucene background worker to check storage actuality and merge segments. The
 * derived Quartz jobs read the storage id from job data and call Execute.
 */
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Indexing.Jobs;

internal class BaseIndexJob
{
    private readonly IScanningService _scanningService;
    private readonly IEnumerable<ILuceneBackgroundWorker> _luceneBackgroundWorkers;
    protected readonly ILogger<FolderIndexJob> logger;

    public BaseIndexJob(
        ILogger<FolderIndexJob> logger,
        IScanningService scanningService,
        IEnumerable<ILuceneBackgroundWorker> workers)
    {
        _scanningService = scanningService;
        _luceneBackgroundWorkers = workers;
        this.logger = logger;
    }

    protected async Task Execute(
        Guid storageId,
        ScanMode scanMode,
        CancellationToken cancellationToken)
    {
        // Workers are signalled only after the scan completes. If the scan throws or is cancelled,
        // no worker request is made.
        await _scanningService.Scan(
            new StorageScanKey(storageId, scanMode),
            Scanning.ScanType.Auto,
            Scanning.IndexingMode.Partial,
            cancellationToken);

        foreach (var worker in _luceneBackgroundWorkers)
        {
            worker.RequestCheckStoragesActuality();
            worker.RequestMergeSegments();
        }
    }
}
