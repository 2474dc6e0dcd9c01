using System.Runtime.CompilerServices;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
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
internal class CrossplatformFSEntriesEnumerator : FSEntriesEnumerator, IEntriesEnumerator<BaseIndex>
{
    // Hidden, system and reparse-point entries are skipped, as on Windows.
    private static readonly EnumerationOptions _enumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        IgnoreInaccessible = true
    };

    private readonly ILogger<CrossplatformFSEntriesEnumerator> _logger;
    private readonly IDirectoryAclResolver _directoryAclResolver;

    public CrossplatformFSEntriesEnumerator(
        ILogger<CrossplatformFSEntriesEnumerator> logger,
        ILogger<FSEntriesEnumerator> fsEntriesLogger,
        ILogger<EntriesEnumerator> entriesLogger,
        IFileParserFactory<MessageIndex> messageFileParserFactory,
        ISearcherFactory searcherFactory,
        IDirectoryAclResolver directoryAclResolver) :
        base(fsEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory)
    {
        _logger = logger;
        _directoryAclResolver = directoryAclResolver;
    }

    public async IAsyncEnumerable<BaseIndex> RecursiveEnumerate(StorageScanOptions scanOptions,
        IReadOnlyList<string> emailFolderPaths,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var shouldScanFolders = (scanOptions.ScanMode & ScanMode.Folders) == ScanMode.Folders;
        var shouldScanMessages = (scanOptions.ScanMode & ScanMode.Messages) == ScanMode.Messages;

        Queue<string> queue = new();
        queue.Enqueue(scanOptions.Path);

        if (shouldScanFolders)
        {
            // An unreadable root yields nothing at all.
            var rootFolderIndex = CreateRootFolderIndex(scanOptions, cancellationToken);
            if (rootFolderIndex is null)
                yield break;

            yield return rootFolderIndex;
        }

        while (queue.TryDequeue(out var currentPath))
        {
            foreach (var entry in EnumerateItems(currentPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                switch (entry)
                {
                    case StorageFolderEntry folder:
                    {
                        var (shouldSaveAsFolder, shouldScanInner) = GetFolderDepthPermissions(scanOptions.Path, folder.Path, scanOptions.FolderDepthToConsider, shouldScanMessages, false);

                        if (!shouldSaveAsFolder)
                            continue;

                        if (shouldScanInner)
                            queue.Enqueue(folder.Path);

                        if (shouldScanFolders)
                        {
                            var folderIndex = CreateFolderIndex(folder, scanOptions, cancellationToken);
                            if (folderIndex is not null)
                                yield return folderIndex;
                        }

                        break;
                    }

                    case StorageFileEntry file when shouldScanMessages:
                    {
                        var messageIndex = GetOrCreateMessageIndex(file, scanOptions, cancellationToken);
                        if (messageIndex is not null)
                            yield return messageIndex;
                        break;
                    }
                }
            }
        }

        await Task.CompletedTask;
    }

    protected override BaseIndex? CreateRootFolderIndex(StorageScanOptions scanOptions, CancellationToken cancellationToken)
    {
        try
        {
            var readAcl = _directoryAclResolver.ReadAcl(scanOptions.Path, cancellationToken);
            if (readAcl.HasErrors)
                return null;

            return new FolderIndex(
                scanOptions.Path,
                scanOptions.StorageId,
                Path.GetFileName(scanOptions.Path),
                scanOptions.RootFolderId,
                string.Empty,
                readAcl.IdentityIds.ToList(),
                false,
                string.Empty)
            {
                ScanTime = scanOptions.ScanTime
            };
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Error on processing item: \"{scanOptions.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    private BaseIndex? CreateFolderIndex(StorageFolderEntry folderEntry, StorageScanOptions scanOptions, CancellationToken cancellationToken)
    {
        var readAcl = _directoryAclResolver.ReadAcl(folderEntry.Path, cancellationToken);
        if (readAcl.HasErrors)
            return null;

        folderEntry.Acl = readAcl.IdentityIds.ToList();

        return CreateFolderIndex(folderEntry, scanOptions);
    }

    private BaseIndex? GetOrCreateMessageIndex(StorageFileEntry fileEntry, StorageScanOptions scanOptions, CancellationToken cancellationToken)
    {
        try
        {
            var readAcl = _directoryAclResolver.ReadAcl(fileEntry.Path, cancellationToken);
            if (readAcl.HasErrors)
                return null;

            var acl = readAcl.IdentityIds.ToArray();

            // In partial mode an indexed message is reused; only its scan time and ACL are refreshed.
            if (scanOptions.IndexingMode == IndexingMode.Partial &&
                TryGetIndexedMessageByPath(out var partialIndexedMessage, scanOptions.StorageId, fileEntry.Path))
            {
                partialIndexedMessage.ScanTime = scanOptions.ScanTime;
                if (!HasSameAcl(partialIndexedMessage.Acl, acl))
                    partialIndexedMessage.SetAcl(acl);

                return partialIndexedMessage;
            }

            fileEntry.Acl = acl;
            return CreateMessageIndex(fileEntry, scanOptions, cancellationToken, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Error on processing item: \"{fileEntry.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    private IEnumerable<BaseStorageEntry> EnumerateItems(string folder)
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
            // Links are never followed, so they cannot cause loops.
            if (info.LinkTarget is not null)
                continue;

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
