/*
 * Chooses the parser for a message file from its path; covariant in the index type.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public interface IFileParserFactory<out TIndex> where TIndex : BaseIndex
{
    IFileParser<TIndex> GetParser(string filePath);
}
