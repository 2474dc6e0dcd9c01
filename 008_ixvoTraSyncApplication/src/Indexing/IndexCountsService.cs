/*
 * Returns, per storage id, how many folder entries and how many message entries the two searchers
 * count, gathered together in one IndexCountsPerStorage.
 */
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Searchers;

namespace ixvoTra.Sync.Application.Indexing;

internal class IndexCountsService : IIndexCountsService
{
    private readonly ISearcherFactory _searcherFactory;

    public IndexCountsService(ISearcherFactory searcherFactory)
    {
        _searcherFactory = searcherFactory;
    }

    public Task<IndexCountsPerStorage> GetIndexCounts(Guid[] storageIds, CancellationToken cancellationToken = default)
    {
        var folderCounts = _searcherFactory.GetFolderSearcher().GetIndexCount(storageIds);
        var messageCounts = _searcherFactory.GetMessageSearcher().GetIndexCount(storageIds);

        // All the work is done before this line, so the task returned is already complete.
        return Task.FromResult(new IndexCountsPerStorage(folderCounts, messageCounts));
    }
}
