/*
 * Builds the index-time analyzer for folder documents, sending each named field to its own
 * analyzer and every other field to the English analyzer with the shared stop words.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Util;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class FolderWriterAnalyzerContainer : IWriterAnalyzerContainer<FolderIndex>
{
    public Analyzer Analyzer { get; }

    public FolderWriterAnalyzerContainer()
    {
        var defaultAnalyzer = new EnglishAnalyzer(LuceneVersion.LUCENE_48, AnalyzersConstants.StopWordsSet);

        // path_ngram is cut into 2 to 20 character grams of each lowercased word, and
        // accessible_for_users is split on '|' into trimmed values, so each listed user becomes
        // one whole term.
        var perFieldAnalyzers = new Dictionary<string, Analyzer>
        {
            // Exact match fields
            ["name_partial"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["name_exact"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["reference_number"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),

            // N-gram analyzed fields
            ["path_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["name_reversed"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),

            // Other fields
            ["accessible_for_users"] = new DelimitedValueAnalyzer('|'),
        };

        Analyzer = new PerFieldAnalyzerWrapper(defaultAnalyzer, perFieldAnalyzers);
    }
}
