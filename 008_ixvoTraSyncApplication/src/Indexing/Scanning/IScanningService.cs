/*
 * Starts, lists and cancels storage scans and reindexes paths. ScanningStateChanged lets
 * subscribers observe scan state changes.
 */
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Hubs;

namespace ixvoTra.Sync.Application.Indexing.Scanning;

public interface IScanningService
{
    public IObservable<StorageScanningStateChanged> ScanningStateChanged { get; }

    /// <summary>
    /// By default a scan is automatic and partial.
    /// </summary>
    Task Scan(StorageScanKey storageKeyToScan, ScanType scanType = ScanType.Auto,
        IndexingMode indexingMode = IndexingMode.Partial, CancellationToken cancellationToken = default);

    Task<ISet<StorageScanKey>> GetScanningStorages();

    Task CancelScan(StorageScanKey storageKeyToCancel);

    Task CancelScans();

    Task<ReindexPathResult> ReindexPath(ReindexPathRequest request);
}
