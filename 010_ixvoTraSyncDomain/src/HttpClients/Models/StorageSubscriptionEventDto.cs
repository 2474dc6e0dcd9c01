/*
 * Bundles a folder index change with its operation type and integration profile; object
 * initializers must set the required members, while the tokens and endpoint are optional.
 */
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class StorageSubscriptionEventDto
{
    public required FolderIndexDto FolderIndexDto { get; set; }
    public required IndexOperationType IndexOperationType { get; set; }
    public required string IntegrationProfileId { get; set; }
    public string? AccessToken { get; set; }
    public string? OutlookAccessToken { get; set; }
    public string? ServiceEndpoint { get; set; }
}
