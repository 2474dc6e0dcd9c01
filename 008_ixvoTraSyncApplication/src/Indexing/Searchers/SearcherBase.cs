using System.Globalization;
using System.Text;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Domain.Indexing;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

/// <summary>
/// Reads one index kind from its directory. The reader is reopened when the background worker has
/// committed since the last search, so new entries become visible without a restart.
/// </summary>
internal abstract class SearcherBase<TIndex, TResponseItem, TQuery> : ISearcher<TIndex, TResponseItem, TQuery>
    where TIndex : BaseIndex
    where TResponseItem : SearchResponseItem
    where TQuery : class
{
    private readonly IIndexDirectoryContainer _indexDirectoryContainer;
    private readonly object _readerLocker = new();
    private DirectoryReader? _reader;
    // A replaced reader stays open until the next reopen, so a search still running on it can
    // finish.
    private DirectoryReader? _previousReader;

    protected readonly ILogger logger;

    protected SearcherBase(IIndexDirectoryContainer indexDirectoryContainer, ILogger logger)
    {
        _indexDirectoryContainer = indexDirectoryContainer;
        this.logger = logger;
    }

    public abstract Task<SearchResponse<TResponseItem>> SearchByQuery(TQuery query, IReadOnlyList<string>? acl = null);

    public abstract TIndex? SearchByStorageIdAndPath(Guid storageId, string path);

    public abstract IEnumerable<TIndex> SearchAllByPathPrefix(Guid storageId, string path);

    protected abstract TIndex? GetIndexFromDocument(Document document);

    public IReadOnlyDictionary<Guid, int> GetIndexCount(Guid[] storagesId)
    {
        var searcher = GetSearcher();
        var counts = new Dictionary<Guid, int>();

        foreach (var storageId in storagesId.Distinct())
        {
            // Counted through a search, because term statistics still include deleted documents.
            var collector = new TotalHitCountCollector();
            searcher.Search(new TermQuery(new Term(BaseIndex.StorageIdFieldName, storageId.ToString())), collector);
            counts[storageId] = collector.TotalHits;
        }

        return counts;
    }

    protected IndexSearcher GetSearcher()
    {
        lock (_readerLocker)
        {
            var directory = _indexDirectoryContainer.GetDirectory();

            if (_reader is null)
            {
                // Nothing has been committed yet: search an empty reader until something is.
                if (!DirectoryReader.IndexExists(directory))
                {
                    return new IndexSearcher(new MultiReader());
                }

                try
                {
                    _reader = DirectoryReader.Open(directory);
                }
                catch (IOException)
                {
                    // The first commit is still being written, so it has no earlier one to fall
                    // back on: search an empty reader until it is complete.
                    return new IndexSearcher(new MultiReader());
                }
            }
            else
            {
                var newReader = DirectoryReader.OpenIfChanged(_reader);

                if (newReader is not null)
                {
                    _previousReader?.Dispose();
                    _previousReader = _reader;
                    _reader = newReader;
                }
            }

            return new IndexSearcher(_reader);
        }
    }

    /// <summary>
    /// Returns one page of hits. The cursor names the last hit of the previous page; the returned
    /// NextCursor is set when the page is full, so the next call continues after its last hit.
    /// </summary>
    protected SearchTopDocsResult SearchTopDocs(
        IndexSearcher searcher,
        Query query,
        int topCount,
        Filter? filter = null,
        Sort? sort = null,
        string? nextCursor = null)
    {
        var after = DecodeCursor(nextCursor, sort is not null);

        var docs = sort is null
            ? searcher.SearchAfter(after, query, filter, topCount)
            : searcher.SearchAfter(after, query, filter, topCount, sort, doDocScores: true, doMaxScore: false);

        var cursor = docs.ScoreDocs.Length > 0 && docs.ScoreDocs.Length == topCount
            ? EncodeCursor(docs.ScoreDocs[^1])
            : null;

        return new SearchTopDocsResult(docs, cursor);
    }

    /// <summary>
    /// Scopes without IgnoreAcl match only documents of their storage that one of the acl ids may
    /// see; scopes with it match their whole storage. Without scopes the acl alone decides.
    /// </summary>
    protected Query CreateAclAccessQuery(IReadOnlyList<string> acl, List<StorageSearchScopeInput> scopes)
    {
        if (scopes.Count == 0)
        {
            return CreateAclTermsQuery(acl);
        }

        var query = new BooleanQuery();

        foreach (var scope in scopes)
        {
            var scopeQuery = new BooleanQuery
            {
                { new TermQuery(new Term(BaseIndex.StorageIdFieldName, scope.StorageId.ToString())), Occur.MUST }
            };

            if (!scope.IgnoreAcl)
            {
                scopeQuery.Add(CreateAclTermsQuery(acl), Occur.MUST);
            }

            query.Add(scopeQuery, Occur.SHOULD);
        }

        return query;
    }

    /// <summary>
    /// All documents of the storage at the path itself or below it, with the given fields loaded.
    /// </summary>
    protected IEnumerable<Document> SearchAllByPathPrefix(Guid storageId, string path, ISet<string> fieldsToLoad)
    {
        var searcher = GetSearcher();
        var docs = searcher.Search(IndexQueries.CreateSubtreeQuery(storageId, path), Math.Max(1, searcher.IndexReader.MaxDoc));

        return docs.ScoreDocs.Select(scoreDoc => searcher.Doc(scoreDoc.Doc, fieldsToLoad)).ToList();
    }

    /// <summary>
    /// An entry open to everyone is indexed without identities (AclResult.MarkAsAvailableToEveryone
    /// clears them), so it matches any acl; otherwise one of the acl's identities must be listed.
    /// </summary>
    private static BooleanQuery CreateAclTermsQuery(IReadOnlyList<string> acl)
    {
        var query = new BooleanQuery
        {
            {
                new BooleanQuery
                {
                    { new MatchAllDocsQuery(), Occur.MUST },
                    { new WildcardQuery(new Term(BaseIndex.AclName, "*")), Occur.MUST_NOT }
                },
                Occur.SHOULD
            }
        };

        foreach (var identity in acl)
        {
            query.Add(new TermQuery(new Term(BaseIndex.AclName, identity)), Occur.SHOULD);
        }

        return query;
    }

    private static string EncodeCursor(ScoreDoc scoreDoc)
    {
        // doc|score|field values, each value tagged with its type so it can be rebuilt for
        // SearchAfter.
        var parts = new List<string>
        {
            scoreDoc.Doc.ToString(CultureInfo.InvariantCulture),
            scoreDoc.Score.ToString("R", CultureInfo.InvariantCulture)
        };

        if (scoreDoc is FieldDoc fieldDoc)
        {
            parts.AddRange(fieldDoc.Fields.Select(value => value switch
            {
                J2N.Numerics.Int64 l => "l" + l.ToInt64().ToString(CultureInfo.InvariantCulture),
                J2N.Numerics.Int32 i => "i" + i.ToInt32().ToString(CultureInfo.InvariantCulture),
                J2N.Numerics.Double d => "d" + d.ToDouble().ToString("R", CultureInfo.InvariantCulture),
                J2N.Numerics.Single f => "f" + f.ToSingle().ToString("R", CultureInfo.InvariantCulture),
                _ => throw new NotSupportedException($"Sort value {value?.GetType().Name} can't be paged.")
            }));
        }

        return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join('|', parts)));
    }

    private static ScoreDoc? DecodeCursor(string? cursor, bool isSorted)
    {
        if (string.IsNullOrEmpty(cursor))
        {
            return null;
        }

        var parts = Encoding.UTF8.GetString(Convert.FromBase64String(cursor)).Split('|');
        var doc = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var score = float.Parse(parts[1], CultureInfo.InvariantCulture);

        if (!isSorted)
        {
            return new ScoreDoc(doc, score);
        }

        var fields = parts.Skip(2).Select(part => (object)(part[0] switch
        {
            'l' => J2N.Numerics.Int64.GetInstance(long.Parse(part[1..], CultureInfo.InvariantCulture)),
            'i' => J2N.Numerics.Int32.GetInstance(int.Parse(part[1..], CultureInfo.InvariantCulture)),
            'd' => J2N.Numerics.Double.GetInstance(double.Parse(part[1..], CultureInfo.InvariantCulture)),
            _ => (J2N.Numerics.Number)J2N.Numerics.Single.GetInstance(float.Parse(part[1..], CultureInfo.InvariantCulture))
        })).ToArray();

        return new FieldDoc(doc, score, fields);
    }

    /// <summary>
    /// Docs holds the page of hits with their totals.
    /// </summary>
    protected record SearchTopDocsResult(TopDocs Docs, string? NextCursor)
    {
        public ScoreDoc[] ScoreDocs => Docs.ScoreDocs;
    }
}
