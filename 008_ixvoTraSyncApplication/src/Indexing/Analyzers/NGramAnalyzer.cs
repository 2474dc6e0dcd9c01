/*
 * Analyzer that tokenizes text with the standard tokenizer, lowercases it, drops stop words if a
 * set is given, and then breaks each word into every substring between the minimum and maximum
 * gram lengths.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.NGram;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class NGramAnalyzer : Analyzer
{
    private LuceneVersion _version;
    int _minGram;
    int _maxGram;
    private CharArraySet? _stopWords;

    /// <summary>
    /// The defaults give grams of 2 to 20 characters; no container here passes a stop-word set, so
    /// none are removed.
    /// </summary>
    public NGramAnalyzer(LuceneVersion version, int minGram = 2, int maxGram = 20, CharArraySet? stopWords = null)
    {
        _version = version;
        _minGram = minGram;
        _maxGram = maxGram;
        _stopWords = stopWords;
    }

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        Tokenizer tokenizer = new StandardTokenizer(_version, reader);
        TokenStream filter = new StandardFilter(_version, tokenizer);
        filter = new LowerCaseFilter(_version, filter);

        if (_stopWords != null)
        {
            filter = new StopFilter(_version, filter, _stopWords);
        }

        // E.g. "mail" yields ma, ai, il, mai, ail and mail, while a one-letter word yields no
        // grams at all.
        filter = new NGramTokenFilter(_version, filter, _minGram, _maxGram);
        return new TokenStreamComponents(tokenizer, filter);
    }
}
