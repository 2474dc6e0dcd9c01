/*
 * Identifies a scan by storage id plus scan mode. Equality and hashing use both fields, so one
 * storage can hold a separate running-scan entry for each mode.
 */
using ixvoTra.Sync.Application.Indexing.Scanning;

namespace ixvoTra.Sync.Application.Indexing.Models;

public class StorageScanKey
{
    public StorageScanKey(Guid id, ScanMode scanMode)
    {
        Id = id;
        ScanMode = scanMode;
    }

    public Guid Id { get; }
    public ScanMode ScanMode { get; }

    public override bool Equals(object? obj) =>
        obj is StorageScanKey scanKeyToCompare
        && Id.Equals(scanKeyToCompare.Id)
        && ScanMode == scanKeyToCompare.ScanMode;

    public override int GetHashCode() =>
        HashCode.Combine(Id, ScanMode);
}
