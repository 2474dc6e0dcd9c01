/*
 * Common search contract over one index type. TIndex is covariant, so a searcher can stand in for
 * one declared over a base index type, and TQuery is contravariant, so a searcher taking a base
 * query also accepts derived queries.
 */
namespace ixvoTra.Sync.Domain.Indexing;

public interface ISearcher<
    out TIndex,
    TResponseItem,
    in TQuery>
    where TIndex : BaseIndex
    where TResponseItem : SearchResponseItem
    where TQuery : class
{
    IReadOnlyDictionary<Guid, int> GetIndexCount(Guid[] storagesId);

    Task<SearchResponse<TResponseItem>> SearchByQuery(
        TQuery query,
        IReadOnlyList<string>? acl = null);

    TIndex? SearchByStorageIdAndPath(Guid storageId, string path);

    IEnumerable<TIndex> SearchAllByPathPrefix(Guid storageId, string path);
}
