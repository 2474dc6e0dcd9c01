/*
 * Adds folder lookups to the shared searcher contract: by one or many name filters with an
 * exact-match flag, by reference number, and by path.
 */
namespace ixvoTra.Sync.Domain.Indexing;

public interface IFolderSearcher : ISearcher<FolderIndex, FolderSearchResponseItem, FolderSearchQueryInput>
{
    IEnumerable<FolderIndex> SearchByName(FilterRequestOptions options, bool isExact);
    IEnumerable<FolderIndex> SearchByName(IEnumerable<FilterRequestOptions> options, bool isExact);
    IEnumerable<FolderIndex> SearchByReferenceNumber(IEnumerable<FilterRequestOptions> options);
    IEnumerable<FolderIndex> SearchByPath(string path);
}
