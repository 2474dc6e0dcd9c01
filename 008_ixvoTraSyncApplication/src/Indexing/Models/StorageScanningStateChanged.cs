/*
 * Event telling subscribers that a storage started or stopped scanning.
 */
namespace ixvoTra.Sync.Application.Indexing.Models;

public record StorageScanningStateChanged(Guid StorageId, Boolean IsScanning);
