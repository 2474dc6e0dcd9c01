/*
 * Holds the settings of one storage scan together with a resettable cancellation source. Equality
 * and hashing use StorageId alone, so options that differ in mode, path or scan time still compare
 * equal. A hash-based collection therefore keeps at most one entry per storage.
 */
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Application.Indexing.Scanning;
using System;
using System.Threading;

namespace ixvoTra.Sync.Application.Indexing.Models;

internal class StorageScanOptions
{
    private readonly object locker = new();
    /// <summary>
    /// The source is replaced on every Cancel. Tokens fetched earlier end up cancelled, while later
    /// callers get a fresh, uncancelled token.
    /// </summary>
    private CancellationTokenSource cts = new();

    public StorageScanOptions(
        Guid storageId,
        string integrationProfileId,
        long scanTime,
        string path,
        ScanMode scanMode,
        ScanType scanType,
        IndexingMode indexingMode,
        StorageType storageType,
        string rootFolderId,
        string serviceEndpoint,
        int folderDepthToConsider)
    {
        StorageId = storageId;
        IntegrationProfileId = integrationProfileId;
        ScanTime = scanTime;
        Path = path;
        ScanMode = scanMode;
        ScanType = scanType;
        IndexingMode = indexingMode;
        StorageType = storageType;
        RootFolderId = rootFolderId;
        ServiceEndpoint = serviceEndpoint;
        FolderDepthToConsider = folderDepthToConsider;
    }

    public Guid StorageId { get; set; }
    public string IntegrationProfileId { get; set; }
    public long ScanTime { get; set; }
    public string Path { get; set; }
    public ScanMode ScanMode { get; set; }
    public ScanType ScanType { get; set; }
    public IndexingMode IndexingMode { get; set; }
    public StorageType StorageType { get; set; }
    public string RootFolderId { get; set; }
    public string ServiceEndpoint { get; set; }
    public int FolderDepthToConsider { get; set; }
    public bool IsPathScoped { get; set; }
    public bool IsStorageRoot { get; set; }

    /// <summary>
    /// The lock keeps this read consistent with Cancel swapping the source.
    /// </summary>
    public CancellationToken GetCancellationToken()
    {
        lock (locker)
        {
            return cts.Token;
        }
    }

    public void Cancel()
    {
        lock (locker)
        {
            // Cancelling before replacing means current token holders stop, while the next
            // GetCancellationToken call returns a token from the new source.
            cts.Cancel();
            cts = new CancellationTokenSource();
        }
    }

    public override bool Equals(object obj)
    {
        return obj is StorageScanOptions options &&
            StorageId.Equals(options.StorageId);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(StorageId);
    }
}
