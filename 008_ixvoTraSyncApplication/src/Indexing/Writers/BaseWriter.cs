using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Writers;

/// <summary>
/// Writes entries of one index kind through a single IndexWriter on the kind's directory. An entry
/// is keyed by storage id and path, so writing an entry again replaces the stored one.
/// </summary>
internal abstract class BaseWriter<TIndex> : IWriter<TIndex>, IDisposable
    where TIndex : BaseIndex
{
    private readonly IIndexDirectoryContainer _directoryContainer;
    private readonly IWriterAnalyzerContainer<TIndex> _analyzerContainer;
    private readonly object _locker = new();
    private IndexWriter? _indexWriter;

    protected readonly ILogger logger;

    protected BaseWriter(
        IIndexDirectoryContainer directoryContainer,
        IWriterAnalyzerContainer<TIndex> analyzerContainer,
        ILogger logger)
    {
        _directoryContainer = directoryContainer;
        _analyzerContainer = analyzerContainer;
        this.logger = logger;
    }

    protected abstract IEnumerable<IIndexableField> ExtractDocument(TIndex index);

    public void Insert(IReadOnlyList<TIndex> indexes)
    {
        var writer = GetWriter();

        foreach (var index in indexes)
        {
            // The delete applies to documents added before it, so an entry already in the index
            // (or earlier in this list) is replaced rather than duplicated.
            writer.DeleteDocuments(CreateKeyQuery(index));
            writer.AddDocument(ExtractDocument(index));
        }
    }

    public void Update(IReadOnlyList<TIndex> indexes) => Insert(indexes);

    public void Remove(IReadOnlyList<TIndex> indexes)
    {
        // An entry goes with everything below its path: the watcher removes a renamed or deleted
        // folder by its own path only.
        GetWriter().DeleteDocuments(indexes.Select(index => IndexQueries.CreateSubtreeQuery(index.StorageId, index.Path)).ToArray());
    }

    public void Remove(Query query) => GetWriter().DeleteDocuments(query);

    public void Commit() => GetWriter().Commit();

    public void RemoveAll() => GetWriter().DeleteAll();

    // The background worker commits after the pass that merges.
    public void MergeSegments() => GetWriter().ForceMerge(1);

    public void Dispose()
    {
        lock (_locker)
        {
            // Disposing commits what is pending and releases the directory's write lock.
            _indexWriter?.Dispose();
            _indexWriter = null;
        }
    }

    private IndexWriter GetWriter()
    {
        lock (_locker)
        {
            if (_indexWriter is null)
            {
                var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzerContainer.Analyzer)
                {
                    OpenMode = OpenMode.CREATE_OR_APPEND
                };

                _indexWriter = new IndexWriter(_directoryContainer.GetDirectory(), config);
                logger.Info($"Index writer opened ({typeof(TIndex).Name}).");
            }

            return _indexWriter;
        }
    }

    private static Query CreateKeyQuery(TIndex index) => new BooleanQuery
    {
        { new TermQuery(new Term(BaseIndex.StorageIdFieldName, index.StorageId.ToString())), Occur.MUST },
        { new TermQuery(new Term(BaseIndex.PathFieldName, index.Path)), Occur.MUST }
    };
}
