/*
 * Serves folder search on the client by forwarding index counts and query searches to the
 * configuration distributor over gRPC and mapping the replies to domain types. Every other lookup
 * throws NotSupportedException. GetIndexCount blocks the calling thread, while SearchByQuery is
 * awaited.
 */
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.UI.Services;

internal class FolderSearcherClientImpl : IFolderSearcher
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public FolderSearcherClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public IReadOnlyDictionary<Guid, int> GetIndexCount(Guid[] storagesId)
    {
        var getIndexCountRequest = new IndexCountRequestProto();
        // Each storage GUID is sent as its default hyphenated string. An empty array yields a
        // request with no IDs.
        getIndexCountRequest.StoragesId.AddRange(storagesId.Select(s => s.ToString()));
        var response = _grpcClient.GetIndexCount(
            getIndexCountRequest,
            deadline: GrpcClientDefaults.Deadline);

        // IDs in the reply are parsed back with Guid.Parse, which throws FormatException on a
        // malformed ID. ToDictionary throws ArgumentException if the reply repeats a storage ID;
        // for example, two items for the same storage with counts 3 and 5 make the call fail
        // instead of keeping either count.
        var dictionary = response.Items.ToDictionary(
            p => Guid.Parse(p.StorageId),
            p => p.IndexCount);

        return dictionary;
    }

    public async Task<SearchResponse<FolderSearchResponseItem>> SearchByQuery(
        FolderSearchQueryInput query,
        IReadOnlyList<string>? acl = null)
    {
        // The query is converted to protobuf, and the reply is mapped to a SearchResponse of
        // FolderSearchResponseItem.
        FolderSearchQueryInputProto input = query.ToProto();

        FolderSearchResponseProto result = await _grpcClient.SearchFoldersByQueryAsync(
            input,
            deadline: GrpcClientDefaults.Deadline);

        return result.ToDomain();
    }

    public FolderIndex SearchByStorageIdAndPath(Guid storageId, string path)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByStorageIdAndPath)} shouldn't be used on client side");
    }

    public IEnumerable<FolderIndex> SearchAllByPathPrefix(Guid storageId, string path)
    {
        throw new NotSupportedException(
            $"{nameof(SearchAllByPathPrefix)} shouldn't be used on client side");
    }

    public IEnumerable<FolderIndex> SearchByName(FilterRequestOptions options, bool isExact)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByName)} shouldn't be used on client side");
    }

    public IEnumerable<FolderIndex> SearchByName(IEnumerable<FilterRequestOptions> options,
        bool isExact)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByName)} shouldn't be used on client side");
    }

    public IEnumerable<FolderIndex> SearchByReferenceNumber(
        IEnumerable<FilterRequestOptions> options)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByReferenceNumber)} shouldn't be used on client side");
    }

    public IEnumerable<FolderIndex> SearchByPath(string path)
    {
        throw new NotSupportedException(
            $"{nameof(SearchByPath)} shouldn't be used on client side");
    }
}
