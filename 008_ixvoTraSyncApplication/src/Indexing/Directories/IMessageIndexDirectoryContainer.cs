namespace ixvoTra.Sync.Application.Indexing.Directories;

/// <summary>
/// The Lucene directory of the message index.
/// </summary>
public interface IMessageIndexDirectoryContainer : IIndexDirectoryContainer
{
}
