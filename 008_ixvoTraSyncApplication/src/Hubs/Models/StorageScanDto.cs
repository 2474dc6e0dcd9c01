namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Tells the server that a scan of the user's storage started or stopped.
/// </summary>
public class StorageScanDto
{
    public Guid UserId { get; set; }

    public Guid StorageId { get; set; }

    public StorageScanEventType EventType { get; set; }
}
