using Lucene.Net.Store;
using Directory = Lucene.Net.Store.Directory;

namespace ixvoTra.Sync.Application.Indexing.Directories;

/// <summary>
/// Owns the Lucene directory for the message index, opened once and shared by every caller.
/// </summary>
internal class MessageIndexDirectoryContainer : IMessageIndexDirectoryContainer
{
    /// <summary>
    /// Provides access to the underlying Lucene index directory.
    /// The directory is lazily instantiated on first access to avoid
    /// opening the Lucene index files/handles during class construction.
    /// </summary>
    public Directory IndicesDirectory => _lazyDirectory.Value;

    public Directory GetDirectory()
    {
        return IndicesDirectory;
    }

    /// <summary>
    /// Private implementation that opens the Lucene directory from
    /// the configured folder path. This is invoked lazily by Lazy&lt;T&gt;.
    /// </summary>
    private static Directory GetDirectoryImpl()
    {
        return FSDirectory.Open(ApplicationConstants.MessageIndicesFolderPath);
    }

    /// <summary>
    /// Lazy's default thread-safety mode means concurrent first accesses open the directory only
    /// once.
    /// </summary>
    private readonly Lazy<Directory> _lazyDirectory = new(GetDirectoryImpl);
}
