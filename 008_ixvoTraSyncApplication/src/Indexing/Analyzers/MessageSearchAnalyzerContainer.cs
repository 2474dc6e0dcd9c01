/*
 * Builds the query-time analyzer for message documents: parent_folder is kept as one lowercased
 * token, the *_whitespace fields are split on whitespace and lowercased, and every other field
 * uses the English analyzer with the shared stop words.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Util;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class MessageSearchAnalyzerContainer : ISearchAnalyzerContainer<MessageIndex>
{
    public Analyzer Analyzer { get; }
    
    public MessageSearchAnalyzerContainer()
    {
        var defaultAnalyzer = new EnglishAnalyzer(LuceneVersion.LUCENE_48, AnalyzersConstants.StopWordsSet);

        // The *_ngram fields that the writer container fills are not listed here, so query text
        // aimed at them is analyzed by the English default instead of being cut into grams.
        var perFieldAnalyzers = new Dictionary<string, Analyzer>
        {
            // Exact match fields
            ["parent_folder"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_name_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["subject_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["body_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_names_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["attachments_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
        };

        // PerFieldAnalyzerWrapper picks the analyzer by field name each time a field is analyzed.
        Analyzer = new PerFieldAnalyzerWrapper(defaultAnalyzer, perFieldAnalyzers);
    }
}
