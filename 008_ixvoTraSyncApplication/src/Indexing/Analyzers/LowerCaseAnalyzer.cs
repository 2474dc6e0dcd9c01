/*
 * Analyzer that keeps the whole field value as a single token and lowercases it, giving exact but
 * case-insensitive matching.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Util;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

public class LowerCaseAnalyzer : Analyzer
{
    private LuceneVersion _version;

    public LowerCaseAnalyzer(LuceneVersion version)
    {
        _version = version;
    }

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        // KeywordTokenizer emits the entire input as one token, so "Q3 Report" becomes the single
        // term "q3 report".
        var tokenizer = new KeywordTokenizer(reader);
        var lower = new LowerCaseFilter(_version, tokenizer);
        return new TokenStreamComponents(tokenizer, lower);
    }
}
