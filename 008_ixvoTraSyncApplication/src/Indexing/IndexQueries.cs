using ixvoTra.Sync.Domain.Indexing;
using Lucene.Net.Index;
using Lucene.Net.Search;

namespace ixvoTra.Sync.Application.Indexing;

/// <summary>
/// Path queries shared by the writers, the background worker and the searchers.
/// </summary>
internal static class IndexQueries
{
    /// <summary>
    /// The path itself or any path below it, with either separator.
    /// </summary>
    public static Query CreatePathQuery(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');

        return new BooleanQuery
        {
            { new TermQuery(new Term(BaseIndex.PathFieldName, trimmed)), Occur.SHOULD },
            { new PrefixQuery(new Term(BaseIndex.PathFieldName, trimmed + '\\')), Occur.SHOULD },
            { new PrefixQuery(new Term(BaseIndex.PathFieldName, trimmed + '/')), Occur.SHOULD }
        };
    }

    /// <summary>
    /// The entries of one storage at the path itself or below it.
    /// </summary>
    public static Query CreateSubtreeQuery(Guid storageId, string path) => new BooleanQuery
    {
        { new TermQuery(new Term(BaseIndex.StorageIdFieldName, storageId.ToString())), Occur.MUST },
        { CreatePathQuery(path), Occur.MUST }
    };
}
