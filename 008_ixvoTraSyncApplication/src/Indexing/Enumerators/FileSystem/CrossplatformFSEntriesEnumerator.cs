using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.FileSystem;

/// <summary>
/// The file-system enumerator off Windows: the same breadth-first walk as
/// WindowsFSEntriesEnumerator, listing folders through .NET instead of kernel32.
/// </summary>
internal class CrossplatformFSEntriesEnumerator : WindowsFSEntriesEnumerator
{
    // Hidden, system and reparse-point entries are skipped, as on Windows. .NET marks links as
    // reparse points here too, so they are never followed and cannot cause loops.
    private static readonly EnumerationOptions _enumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        IgnoreInaccessible = true
    };

    private readonly ILogger<CrossplatformFSEntriesEnumerator> _logger;

    public CrossplatformFSEntriesEnumerator(
        ILogger<CrossplatformFSEntriesEnumerator> logger,
        ILogger<WindowsFSEntriesEnumerator> windowsLogger,
        ILogger<FSEntriesEnumerator> fsEntriesLogger,
        ILogger<EntriesEnumerator> entriesLogger,
        IFileParserFactory<MessageIndex> messageFileParserFactory,
        ISearcherFactory searcherFactory,
        IDirectoryAclResolver directoryAclResolver) :
        base(windowsLogger, fsEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory, directoryAclResolver)
    {
        _logger = logger;
    }

    protected override IEnumerable<BaseStorageEntry> EnumerateItems(string folder)
    {
        IEnumerable<FileSystemInfo> entries;
        try
        {
            entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", _enumerationOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable or missing folder yields nothing; the walk goes on with the next one.
            _logger.Warning($"On recursive enumerate in FS: {e.Message}");
            entries = [];
        }

        foreach (var info in entries)
        {
            if (info is DirectoryInfo)
            {
                yield return new StorageFolderEntry(
                    info.FullName, info.CreationTime.Ticks, string.Empty, string.Empty,
                    Array.Empty<string>(), false, null);
            }
            else if (ApplicationConstants.FilesIndexExtensions.Any(x => info.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                yield return new StorageFileEntry(info.FullName, info.CreationTime.Ticks, string.Empty, Array.Empty<string>());
            }
        }
    }
}
