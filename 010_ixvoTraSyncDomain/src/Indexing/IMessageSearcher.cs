/*
 * Adds message lookups to the shared searcher contract: fetch one message, find a folder from
 * conversation identifiers, or look up by storage and item ID.
 */
namespace ixvoTra.Sync.Domain.Indexing;

public interface IMessageSearcher : ISearcher<MessageIndex, MessageSearchResponseItem, MessageSearchQueryInput>
{
    Task<MessageDto?> GetMessage(Guid storageId, string path, string? integrationToken = null);
    string? SearchFolderByMessage(string conversationId, string inReplyTo, string references);
    MessageIndex? SearchByStorageIdAndItemId(Guid storageId, string itemId);
}
