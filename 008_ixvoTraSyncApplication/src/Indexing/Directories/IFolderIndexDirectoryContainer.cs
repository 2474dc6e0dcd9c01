namespace ixvoTra.Sync.Application.Indexing.Directories;

/// <summary>
/// The Lucene directory of the folder index.
/// </summary>
public interface IFolderIndexDirectoryContainer : IIndexDirectoryContainer
{
}
