/*
 * A Lucene field whose value is stored in the document for retrieval but never indexed, tokenized
 * or given doc values, so it cannot be searched.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace ixvoTra.Sync.Application.Indexing.Fields;

/// <summary>
/// Field with Index.NONE and TermVector.NO
/// </summary>
public sealed class NotIndexedField : Field
{
    /// <summary>
    /// Frozen, so this shared type cannot be changed after construction.
    /// </summary>
    public static readonly FieldType TypeStored = new FieldType
    {
        IsIndexed = false,
        DocValueType = DocValuesType.NONE,
        IndexOptions = IndexOptions.NONE,
        IsTokenized = false,
        IsStored = true
    }.Freeze();

    /// <summary>
    /// Reads the reader to its end at construction and stores the result as a plain string.
    /// </summary>
    public NotIndexedField(string name, TextReader reader) : base(name, reader.ReadToEnd(), TypeStored)
    {
    }

    public NotIndexedField(string name, string value) : base(name, value, TypeStored)
    {
    }

    public NotIndexedField(string name, TokenStream stream) : base(name, stream, TypeStored)
    {
    }
}
