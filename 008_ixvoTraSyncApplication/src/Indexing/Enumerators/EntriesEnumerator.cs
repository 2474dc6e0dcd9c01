/*
 * Shared logic for enumerators that convert storage entries into index records. Entry factories
 * copy a raw storage item into a file or folder entry that carries the caller's access list.
 * Message entries are parsed by a parser chosen from the file path, reading either a supplied
 * stream or the path itself. Folder entries become folder indexes. Both stamp the scan time from
 * the options and return null on failure. Helper methods look up already-indexed messages, compare
 * access lists, and decide from path depth whether a folder and its messages may be enumerated.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Scanning;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal abstract class EntriesEnumerator
{
    ILogger<EntriesEnumerator> _logger;
    readonly IFileParserFactory<MessageIndex> _messageFileParserFactory;
    readonly ISearcherFactory _searcherFactory;

    protected EntriesEnumerator(
            ILogger<EntriesEnumerator> logger,
            IFileParserFactory<MessageIndex> messageFileParserFactory,
            ISearcherFactory searcherFactory)
    {
        this._logger = logger;
        _messageFileParserFactory = messageFileParserFactory;
        _searcherFactory = searcherFactory;
    }

    protected StorageFileEntry CreateMessageEntry(StorageItemEntry entry,
                                                            IReadOnlyList<string> acl)
    {
        return new StorageFileEntry
        (
            entry.Path,
            entry.CreatedAt,
            entry.ItemId,
            acl
        );
    }

    protected StorageFolderEntry CreateFolderEntry(StorageItemEntry entry,
                                                            IReadOnlyList<string> acl)
    {
        return new StorageFolderEntry
        (
            entry.Path,
            entry.CreatedAt,
            entry.ItemId,
            entry.WebUrl,
            acl,
            entry.IsReadOnly,
            entry.ReferenceNumber
        );
    }

    /// <summary>
    /// The parser is chosen by file path, so the path's form determines which parser handles the
    /// content. If messageStream is given, it is parsed directly; otherwise the parser works from
    /// the path. Any error except cancellation is logged and returns null, so one bad message does
    /// not stop enumeration.
    /// </summary>
    protected BaseIndex? CreateMessageIndex(
        StorageFileEntry fileEntry,
        StorageScanOptions scanOptions,
        CancellationToken cancellationToken,
        Stream? messageStream = null)
    {
        try
        {
            var messageParser = _messageFileParserFactory.GetParser(fileEntry.Path);
            MessageIndex index;

            if (messageStream is not null)
            {
                index = messageParser.Parse(
                    messageStream,
                    fileEntry.Path,
                    fileEntry.CreatedAt,
                    scanOptions.StorageId,
                    fileEntry.ItemId,
                    fileEntry.Acl,
                    cancellationToken);
            }
            else
            {
                index = messageParser.Parse(
                    fileEntry.Path,
                    fileEntry.CreatedAt,
                    scanOptions.StorageId,
                    fileEntry.ItemId,
                    fileEntry.Acl,
                    cancellationToken);
            }

            // Stamps every produced index with the current scan's time, so records from this pass
            // can be told apart from older ones.
            index.ScanTime = scanOptions.ScanTime;
            return index;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Error on processing item: \"{fileEntry.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    /// <summary>
    /// Rechecks the folder flag itself, so callers may invoke it without checking ScanMode first.
    /// </summary>
    protected BaseIndex? CreateFolderIndex(StorageFolderEntry folderEntry, StorageScanOptions scanOptions)
    {
        var scanFolders = scanOptions.ScanMode.HasFlag(ScanMode.Folders);
        if(!scanFolders)
        {
            return null;
        }

        try
        {
            var folderName = PathHelper.GetFileName(folderEntry.Path);
            var folderIndex = new FolderIndex(
                folderEntry.Path,
                scanOptions.StorageId,
                folderName,
                folderEntry.ItemId,
                folderEntry.WebUrl,
                folderEntry.Acl,
                folderEntry.IsReadOnly,
                folderEntry.ReferenceNumber)
            {
                ScanTime = scanOptions.ScanTime
            };

            return folderIndex;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Error on processing item: \"{folderEntry.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    /// <summary>
    /// Null-safe out contract: true means messageIndex is non-null, matching the NotNullWhen
    /// attribute.
    /// </summary>
    protected bool TryGetIndexedMessageByPath(
        [NotNullWhen(true)] out MessageIndex? messageIndex, Guid storageId, string messagePath)
    {
        var searcher = _searcherFactory.GetMessageSearcher();
        messageIndex = searcher.SearchByStorageIdAndPath(storageId, messagePath);

        return messageIndex is not null;
    }

    protected bool HasSameAcl(IReadOnlyList<string> indexedAcl, IReadOnlyList<string> currentAcl)
    {
        // The count check is a fast reject. After it, the lists match regardless of order, letter
        // case, or how often each value repeats; for example, ["a","a","b"] and ["B","b","A"]
        // count as equal.
        return indexedAcl.Count == currentAcl.Count &&
               indexedAcl.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(currentAcl);
    }

    /// <summary>
    /// Returns whether targetPath may be entered and whether its messages may be scanned. Paths
    /// outside rootPath, or a blank root, get (false, false), and depth 0 means unlimited.
    /// </summary>
    protected (bool EnumerateFolder, bool EnumerateMessages) GetFolderDepthPermissions(
        string rootPath,
        string targetPath,
        int maxFolderDepth,
        bool scanMessages,
        bool calculateDepthFromFirstRootSegment = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxFolderDepth);

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return (false, false);
        }

        var rootSegments = PathHelper.GetPathSegments(rootPath);
        var targetSegments = PathHelper.GetPathSegments(targetPath);

        if (targetSegments.Length < rootSegments.Length ||
            !rootSegments.SequenceEqual(targetSegments.Take(rootSegments.Length), StringComparer.OrdinalIgnoreCase))
        {
            return (false, false);
        }

        if (maxFolderDepth == 0)
        {
            return (true, true);
        }

        // Example: with root "A/B" giving two segments and maxFolderDepth 1, the limit is 3. So
        // "A/B/C" is enumerated, but its messages are scanned only if scanMessages, "A/B/C/D" is
        // skipped, and "A/B" gets (true, true). With calculateDepthFromFirstRootSegment the limit
        // is 1 + 1 = 2 instead.
        var maxTargetSegmentsInEmailSubtree = (calculateDepthFromFirstRootSegment ? 1 : rootSegments.Length) + maxFolderDepth;
        var enumerateFolder = targetSegments.Length <= maxTargetSegmentsInEmailSubtree;

        return (enumerateFolder, enumerateFolder && (targetSegments.Length < maxTargetSegmentsInEmailSubtree || scanMessages));
    }
}
