/*
 * Supplies the Lucene.NET Directory; the alias keeps it apart from System.IO.Directory.
 */
using Lucene.Net.Store;
using Directory = Lucene.Net.Store.Directory;

namespace ixvoTra.Sync.Application.Indexing.Directories;

public interface IIndexDirectoryContainer
{
    Directory GetDirectory();
}
