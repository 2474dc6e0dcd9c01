using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using System;
using System.IO;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

/// <summary>
/// Tokenizer that splits the whole input by a single delimiter character,
/// trimming whitespace around each token, and emitting one token per segment.
/// </summary>
public sealed class DelimitedValueTokenizer : Tokenizer
{
    private readonly char _delimiter;
    private readonly ICharTermAttribute _termAttribute;
    private string[]? _tokens;
    private int _index;

    public DelimitedValueTokenizer(TextReader input, char delimiter)
        : base(input)
    {
        _delimiter = delimiter;
        _termAttribute = AddAttribute<ICharTermAttribute>();
    }

    /// <summary>
    /// The whole input is read on the first call, and each later call emits the next segment. Empty
    /// and whitespace-only segments are dropped, so " a | |b " yields "a" and "b".
    /// </summary>
    public override bool IncrementToken()
    {
        ClearAttributes();

        if (_tokens == null)
        {
            // Read entire input and split by delimiter (trim each part)
            var inputText = m_input.ReadToEnd();
            _tokens = inputText.Split(_delimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        if (_index >= _tokens.Length)
        {
            return false;
        }

        var token = _tokens[_index++];
        _termAttribute.SetEmpty();
        _termAttribute.Append(token);
        return true;
    }

    /// <summary>
    /// The cached tokens must be cleared here, or reusing the tokenizer on new input would replay
    /// the previous values.
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        _tokens = null;
        _index = 0;
    }
}
