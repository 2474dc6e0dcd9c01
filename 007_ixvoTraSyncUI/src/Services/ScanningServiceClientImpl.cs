/*
 * Maps scan requests onto the background service's calls. A StorageScanKey becomes an id string
 * plus an int scan mode through ToProto, and the keys of running scans come back the same way and
 * are rebuilt into a set. The observable and ReindexPath throw NotSupportedException, so state
 * changes and path reindexing are not available through this class.
 */
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Domain.Hubs;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Client-side scanning service: starting, listing and cancelling scans go over gRPC; the scans
/// themselves run in the background service. Enums travel as their int values.
/// </summary>
internal class ScanningServiceClientImpl : IScanningService
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public ScanningServiceClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// Throws on every read of the property, not when the object is built.
    /// </summary>
    public IObservable<StorageScanningStateChanged> ScanningStateChanged =>
        throw new NotSupportedException(
            $"{nameof(ScanningStateChanged)} shouldn't be used on client side");

    /// <summary>
    /// The service starts the scan and answers without waiting for it to finish.
    /// </summary>
    public async Task Scan(
        StorageScanKey storageKeyToScan,
        ScanType scanType = ScanType.Auto,
        IndexingMode indexingMode = IndexingMode.Partial,
        CancellationToken cancellationToken = default)
    {
        await _grpcClient.ScanStorageAsync(
            new ScanStorageProto
            {
                ScanKey = ToProto(storageKeyToScan),
                ScanType = (int)scanType,
                IndexingMode = (int)indexingMode
            },
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);
    }

    public async Task<ISet<StorageScanKey>> GetScanningStorages()
    {
        ScanningStoragesProto result = await _grpcClient.GetScanningStoragesAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);

        // Guid.Parse throws on a malformed id, and ToHashSet drops keys that are equal under
        // StorageScanKey's equality.
        return result.ScanStorageKeys
            .Select(k => new StorageScanKey(Guid.Parse(k.Id), (ScanMode)k.ScanMode))
            .ToHashSet();
    }

    /// <summary>
    /// CancelScan, CancelScans and GetScanningStorages take no cancellation token, so only the
    /// shared deadline limits them.
    /// </summary>
    public async Task CancelScan(StorageScanKey storageKeyToCancel)
    {
        await _grpcClient.CancelScanStorageAsync(
            ToProto(storageKeyToCancel),
            deadline: GrpcClientDefaults.Deadline);
    }

    public async Task CancelScans()
    {
        await _grpcClient.CancelScanStoragesAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);
    }

    public Task<ReindexPathResult> ReindexPath(ReindexPathRequest request)
    {
        throw new NotSupportedException(
            $"{nameof(ReindexPath)} shouldn't be used on client side");
    }

    /// <summary>
    /// Scan and CancelScan both use this one conversion, so the two always send a key in the same
    /// shape.
    /// </summary>
    private static ScanStorageKeyProto ToProto(StorageScanKey key) => new()
    {
        Id = key.Id.ToString(),
        ScanMode = (int)key.ScanMode
    };
}
