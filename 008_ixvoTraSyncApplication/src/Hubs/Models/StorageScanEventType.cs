/*
 * Marks a scan start or stop; no member is zero.
 */
namespace ixvoTra.Sync.Application.Hubs.Models;

public enum StorageScanEventType
{
    Started = 1,
    Stopped = 2,
}
