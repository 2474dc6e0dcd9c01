/*
 * Builds the index-time analyzer for message documents. Sender, sender name, subject, body,
 * recipients, recipient names and attachments are each mapped twice: an n-gram field for substring
 * matching and a whitespace field for lowercased word matching. parent_folder stays one lowercased
 * token, accessible_for_users is split on '|', and fields not in the map use the English analyzer
 * with the shared stop words.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Util;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class MessageWriterAnalyzerContainer : IWriterAnalyzerContainer<MessageIndex>
{
    public Analyzer Analyzer { get; }
    
    public MessageWriterAnalyzerContainer()
    {
        var defaultAnalyzer = new EnglishAnalyzer(LuceneVersion.LUCENE_48, AnalyzersConstants.StopWordsSet);

        // Example: sender_ngram turns "Ann" into the grams an, nn and ann, while sender_whitespace
        // turns "Ann Lee" into ann and lee.
        var perFieldAnalyzers = new Dictionary<string, Analyzer>
        {
            // Exact match fields
            ["parent_folder"] = new LowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_name_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["sender_name_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["subject_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["subject_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["body_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["body_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_names_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["recipients_names_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),
            ["attachments_ngram"] = new NGramAnalyzer(LuceneVersion.LUCENE_48),
            ["attachments_whitespace"] = new WhitespaceLowerCaseAnalyzer(LuceneVersion.LUCENE_48),

            // Other fields
            ["accessible_for_users"] = new DelimitedValueAnalyzer('|'),
        };

        Analyzer = new PerFieldAnalyzerWrapper(defaultAnalyzer, perFieldAnalyzers);
    }
}
