using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.UI.Services;

internal class MessagesSearcherClientImpl : IMessageSearcher
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public MessagesSearcherClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// Blocking call that returns message index counts keyed by storage id; ids the service leaves
    /// out are missing from the result.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> GetIndexCount(Guid[] storagesId)
    {
        var getIndexCountRequest = new IndexCountRequestProto();
        getIndexCountRequest.StoragesId.AddRange(storagesId.Select(s => s.ToString()));
        // Blocks the calling thread until the answer arrives or the deadline passes.
        var response = _grpcClient.GetIndexMessagesCount(
            getIndexCountRequest,
            deadline: GrpcClientDefaults.Deadline);

        // Ids travel as strings and Guid.Parse turns them back, throwing on a malformed one. A
        // storage id repeated in the response makes ToDictionary throw.
        return response.Items.ToDictionary(
            p => Guid.Parse(p.StorageId),
            p => p.IndexCount);
    }

    /// <summary>
    /// acl is ignored here; only the converted query is sent.
    /// </summary>
    public async Task<SearchResponse<MessageSearchResponseItem>> SearchByQuery(
        MessageSearchQueryInput query,
        IReadOnlyList<string>? acl = null)
    {
        // No cancellation token is passed, so only the shared deadline ends a slow search;
        // GetMessage below works the same way.
        MessageSearchResponseProto result = await _grpcClient.SearchMessagesByQueryAsync(
            query.ToProto(),
            deadline: GrpcClientDefaults.Deadline);

        return result.ToDomain();
    }

    /// <summary>
    /// The integration token is not sent; the service reads the message with its own.
    /// </summary>
    public async Task<MessageDto?> GetMessage(Guid storageId, string path, string? integrationToken = null)
    {
        GetMessageResponseProto result = await _grpcClient.GetMessageAsync(
            new GetMessageRequestProto
            {
                StorageId = storageId.ToString(),
                Path = path
            },
            deadline: GrpcClientDefaults.Deadline);

        return result.ToDomain();
    }

    /// <summary>
    /// This method and the three below throw at once, whatever their arguments.
    /// </summary>
    public MessageIndex SearchByStorageIdAndPath(Guid storageId, string path)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByStorageIdAndPath)} shouldn't be used on client side");
    }

    public IEnumerable<MessageIndex> SearchAllByPathPrefix(Guid storageId, string path)
    {
        throw new NotSupportedException(
            $"{nameof(SearchAllByPathPrefix)} shouldn't be used on client side");
    }

    public string? SearchFolderByMessage(string conversationId, string inReplyTo, string references)
    {
        throw new NotSupportedException(
            $"{nameof(SearchFolderByMessage)} shouldn't be used on client side");
    }

    public MessageIndex? SearchByStorageIdAndItemId(Guid storageId, string itemId)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByStorageIdAndItemId)} shouldn't be used on client side");
    }
}
