/*
 * Builds the query-time analyzer for folder indexes: the English analyzer with the shared stop
 * words handles any field not named in the map, while the name and reference fields are lowercased
 * as one token or split on whitespace.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Util;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class FolderSearchAnalyzerContainer : ISearchAnalyzerContainer<FolderIndex>
{
    public Analyzer Analyzer { get; }

    public FolderSearchAnalyzerContainer()
    {
        var defaultAnalyzer = new EnglishAnalyzer(LuceneVersion.LUCENE_48, AnalyzersConstants.StopWordsSet);

        // Unlike the writer container, path_ngram and accessible_for_users are not listed, so
        // query text for them goes through the English default.
        var perFieldAnalyzers = new Dictionary<string, Analyzer>
        {
            // Exact match fields
            ["name_partial"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["name_exact"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["reference_number"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["name_reversed"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
        };

        Analyzer = new PerFieldAnalyzerWrapper(defaultAnalyzer, perFieldAnalyzers);
    }
}
