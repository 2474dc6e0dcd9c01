using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Names a stored message: its storage and path, with what a cloud storage needs to reach it.
/// </summary>
public class MessageBaseQuery
{
    public Guid StorageId { get; set; }

    public string Path { get; set; }

    public StorageType StorageType { get; set; }

    public string? ServiceEndpoint { get; set; }

    public string? IntegrationToken { get; set; }

    public Guid? SyncInstanceId { get; set; }
}
