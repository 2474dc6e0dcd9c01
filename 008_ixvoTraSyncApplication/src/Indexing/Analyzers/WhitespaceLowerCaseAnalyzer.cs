/*
 * Analyzer that splits text only at whitespace and lowercases each piece, so punctuation such as
 * '@' or '.' stays inside the tokens.
 */
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Util;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal class WhitespaceLowerCaseAnalyzer : Analyzer
{
    private LuceneVersion _version;

    public WhitespaceLowerCaseAnalyzer(LuceneVersion version)
    {
        _version = version;
    }

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        Tokenizer tokenizer = new WhitespaceTokenizer(_version, reader);
        TokenStream filter = new LowerCaseFilter(_version, tokenizer);
        return new TokenStreamComponents(tokenizer, filter);
    }
}
