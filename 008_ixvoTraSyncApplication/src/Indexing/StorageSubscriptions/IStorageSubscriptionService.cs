using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Indexing.StorageSubscriptions;

/// <summary>
/// Handles the push-side subscription event channel relayed from the server hub.
/// </summary>
internal interface IStorageSubscriptionService
{
    /// <summary>
    /// Processes a batch of subscription events received from the server.
    /// </summary>
    void HandleEvents(List<StorageSubscriptionEventDto> events);
}
