using Lucene.Net.Analysis;
using System.IO;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

/// <summary>
/// Analyzer that splits field values on a delimiter (e.g. '|') instead of whitespace.
/// </summary>
public class DelimitedValueAnalyzer : Analyzer
{
    private readonly char _delimiter;

    /// <summary>
    /// Each delimiter-separated segment becomes a single token, so values containing spaces stay
    /// whole.
    /// </summary>
    public DelimitedValueAnalyzer(char delimiter)
    {
        _delimiter = delimiter;
    }

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        // No lowercasing is applied, so index and query values must match in case exactly.
        var tokenizer = new DelimitedValueTokenizer(reader, _delimiter);
        return new TokenStreamComponents(tokenizer);
    }
}
