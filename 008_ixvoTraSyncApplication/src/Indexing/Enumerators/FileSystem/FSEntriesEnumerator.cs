using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.FileSystem;

/// <summary>
/// Base of the file-system enumerators: each walks a local or network folder from the scan root and
/// yields the root folder itself first.
/// </summary>
internal abstract class FSEntriesEnumerator : EntriesEnumerator
{
    protected FSEntriesEnumerator(
        ILogger<FSEntriesEnumerator> logger,
        ILogger<EntriesEnumerator> entriesLogger,
        IFileParserFactory<MessageIndex> messageFileParserFactory,
        ISearcherFactory searcherFactory)
        : base(entriesLogger, messageFileParserFactory, searcherFactory)
    {
    }

    /// <summary>
    /// Null when the root cannot be read; the walk is then skipped.
    /// </summary>
    protected abstract BaseIndex? CreateRootFolderIndex(StorageScanOptions scanOptions, CancellationToken cancellationToken);
}
