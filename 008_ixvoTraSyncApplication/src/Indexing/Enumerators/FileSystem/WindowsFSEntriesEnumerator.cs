/*
 * Walks a Windows directory tree breadth-first with the Win32 FindFirstFileEx/FindNextFile API and
 * yields folder and message index records for it. RecursiveEnumerate puts the scan root in a queue
 * and may yield a record for the root folder first. It then drains the queue: EnumerateItems lists
 * each folder's visible entries, and subfolders that the depth rules allow go back into the queue.
 * Before any folder or message is yielded, its access list is read through the directory ACL
 * resolver, and the entry is dropped if that read reports errors. The search level and flags used
 * by EnumerateItems are stored in fields that RecursiveEnumerate sets when it starts.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Forwarding;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using Microsoft.Extensions.Logging;
using WinApi = ixvoTra.Sync.Application.WindowsApi;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.FileSystem;

internal class WindowsFSEntriesEnumerator : FSEntriesEnumerator, IEntriesEnumerator<BaseIndex>
{
    private readonly ILogger<WindowsFSEntriesEnumerator> _logger;
    private readonly IDirectoryAclResolver _directoryAclResolver;

    /// <summary>
    /// Assigned at the start of RecursiveEnumerate and passed to every FindFirstFileEx call made by
    /// EnumerateItems.
    /// </summary>
    private WinApi.FINDEX_INFO_LEVELS _fInfoLevelId;
    private int _dwAdditionalFlags;

    public WindowsFSEntriesEnumerator(
        ILogger<WindowsFSEntriesEnumerator> logger,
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
        // When advanced search is supported, the basic info level is used together with the
        // large-fetch flag. Otherwise the standard level is used with no extra flags.
        _fInfoLevelId = WinApi.SupportsAdvancedSearch ? WinApi.FINDEX_INFO_LEVELS.FindExInfoBasic : WinApi.FINDEX_INFO_LEVELS.FindExInfoStandard;
        _dwAdditionalFlags = WinApi.SupportsAdvancedSearch ? WinApi.FIND_FIRST_EX_LARGE_FETCH : 0;

        // ScanMode is tested as a bit set, so a mode that contains both Folders and Messages turns
        // on both flags.
        var shouldScanFolders = (scanOptions.ScanMode & ScanMode.Folders) == ScanMode.Folders;
        var shouldScanMessages = (scanOptions.ScanMode & ScanMode.Messages) == ScanMode.Messages;
        
        Queue<string> queue = new();
        queue.Enqueue(scanOptions.Path);
        
        bool isFinished = false;
        
        // A null root record means the root's ACL could not be read or an error was logged, and
        // the whole walk then stops. When folders are not being scanned, the root is never checked
        // and the walk goes ahead.
        if (shouldScanFolders)
        {
            var rootFolderIndex = CreateRootFolderIndex(scanOptions, cancellationToken);
            if (rootFolderIndex is not null)
            {
                yield return rootFolderIndex;
            }
            else
            {
                isFinished = true;
            }
        }
        
        // The outer loop runs its body once, because isFinished is set right after the queue has
        // been drained.
        while (!isFinished)
        {
            while (queue.TryDequeue(out var currentPath))
            {
                foreach (var entry in EnumerateItems(currentPath))
                {
                    // Cancellation is checked once per entry, so a single large folder can still
                    // be interrupted partway through.
                    cancellationToken.ThrowIfCancellationRequested();
                    switch (entry)
                    {
                        case StorageFolderEntry folder:
                        {
                            // A folder that is not saved is also left out of the queue, so its
                            // whole subtree is skipped.
                            var (shouldSaveAsFolder, shouldScanInner) = GetFolderDepthPermissions(scanOptions.Path, folder.Path, scanOptions.FolderDepthToConsider, shouldScanMessages, false);

                            if (!shouldSaveAsFolder)
                                continue;

                            // The subfolder is queued even when its own record is later dropped
                            // because of an ACL error.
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
                        
                        // Files are only considered when message scanning is on. Any other
                        // combination falls through the switch without yielding anything.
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
            
            isFinished = true;
        }

        // Every yield above comes from synchronous work; this is the only awaited operation in the
        // async iterator.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds the root record with empty strings for two of its fields and the scan's RootFolderId.
    /// An ACL read error returns null, and any thrown exception is logged and also returns null.
    /// </summary>
    protected override BaseIndex? CreateRootFolderIndex(StorageScanOptions scanOptions, CancellationToken cancellationToken)
    {
        try
        {
            var directoryName = Path.GetFileName(scanOptions.Path);
            var readAcl = _directoryAclResolver.ReadAcl(scanOptions.Path, cancellationToken);
            if (readAcl.HasErrors)
                return null;
            
            var acl = readAcl.IdentityIds.ToList();

            var folderIndex = new FolderIndex(
                scanOptions.Path,
                scanOptions.StorageId,
                directoryName,
                scanOptions.RootFolderId,
                string.Empty,
                acl,
                false,
                string.Empty
            )
            {
                ScanTime = scanOptions.ScanTime
            };

            return folderIndex;
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Error on processing item: \"{scanOptions.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    /// <summary>
    /// Unlike the root variant, this has no try/catch, so a resolver exception leaves
    /// RecursiveEnumerate. The ACL is written onto the entry before the base builder turns it into
    /// an index.
    /// </summary>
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
            
            // In partial mode, a message already indexed under this storage and path is reused
            // instead of being parsed again. Its ScanTime is refreshed, and its ACL is replaced
            // only when it differs from the one just read.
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
            // Cancellation is rethrown so it ends the walk instead of being logged as a failure of
            // a single item.
            throw;
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Error on processing item: \"{fileEntry.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }
    
    /// <summary>
    /// Entries are produced lazily, and the find handle stays open until iteration finishes or the
    /// iterator is disposed.
    /// </summary>
    protected virtual IEnumerable<BaseStorageEntry> EnumerateItems(string folder)
    {
        var handleFindResult = IntPtr.Zero;
        try
        {
            // Paths that start with a double backslash are used unchanged. Other paths get the
            // long-path prefix, so C:\data becomes \\?\C:\data\*.
            var searchPath = folder.StartsWith("\\\\")
                ? folder + "\\*"
                : "\\\\?\\" + folder + "\\*";

            handleFindResult = WinApi.FindFirstFileEx(
                searchPath,
                _fInfoLevelId,
                out var currentData,
                WinApi.FINDEX_SEARCH_OPS.FindExSearchNameMatch,
                IntPtr.Zero,
                _dwAdditionalFlags
            );

            if (handleFindResult != WinApi.INVALID_HANDLE_VALUE)
            {
                do
                {
                    // Skips the dot entries and any entry marked hidden, system or reparse point.
                    if (currentData.cFileName == "." ||
                        currentData.cFileName == ".." ||
                        (currentData.dwFileAttributes &
                         (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                        continue;

                    var currentPath = PathHelper.CombineNoChecks(folder, currentData.cFileName);
                    var directoryInfo = new DirectoryInfo(currentPath);
                    // Entries that DirectoryInfo reports as links are also skipped, so link
                    // targets are never followed.
                    if (directoryInfo.LinkTarget is not null)
                        continue;
                    
                    if ((currentData.dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        yield return new StorageFolderEntry(
                            currentPath, currentData.ftCreationTime.ToLong(), string.Empty, string.Empty,
                            Array.Empty<string>(), false, null);
                    }
                    else if (ApplicationConstants.FilesIndexExtensions.Any(x => currentData.cFileName.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                    {
                        yield return new StorageFileEntry(currentPath, currentData.ftCreationTime.ToLong(), string.Empty, Array.Empty<string>());
                    }
                }
                while (WinApi.FindNextFile(handleFindResult, out currentData));
            }
            else
            {
                // A failed search is logged as a warning and yields nothing, so the folder is
                // treated as empty.
                var error = Marshal.GetLastWin32Error();
                _logger.Warning($"On recursive enumerate in FS: {new Win32Exception(error)}");
            }
        }
        finally
        {
            // Also runs when the caller stops iterating early, because disposing the iterator runs
            // this finally block.
            WinApi.FindClose(handleFindResult);
        }
    }
}
