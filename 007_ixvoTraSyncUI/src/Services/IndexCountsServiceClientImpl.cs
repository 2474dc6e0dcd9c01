/*
 * Client-side index counts. Storage ids go to the service as strings in one request, and the
 * folder and message counts that come back become two dictionaries keyed by parsed Guid.
 */
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;

namespace ixvoTra.Sync.UI.Services;

internal class IndexCountsServiceClientImpl : IIndexCountsService
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public IndexCountsServiceClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// A counts field the service left unset comes back as null, so "not computed" stays apart
    /// from "zero counts".
    /// </summary>
    public async Task<IndexCountsPerStorage> GetIndexCounts(Guid[] storageIds,
        CancellationToken cancellationToken = default)
    {
        var request = new IndexCountRequestProto();
        request.StoragesId.AddRange(storageIds.Select(s => s.ToString()));

        // The shared deadline bounds the call, and the caller's token can cancel it sooner.
        IndexCountsResponseProto response = await _grpcClient.GetIndexCountsAsync(
            request,
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);

        return new IndexCountsPerStorage(
            ToDictionary(response.FolderCounts),
            ToDictionary(response.MessageCounts));
    }

    /// <summary>
    /// Guid.Parse throws on a malformed storage id in the answer, and ToDictionary throws if the
    /// same storage id appears twice in the items.
    /// </summary>
    private static IReadOnlyDictionary<Guid, int>? ToDictionary(IndexCountResponseProto? counts) =>
        counts?.Items.ToDictionary(
            p => Guid.Parse(p.StorageId),
            p => p.IndexCount);
}
