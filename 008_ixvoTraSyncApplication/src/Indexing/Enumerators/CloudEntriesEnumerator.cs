/*
 * Turns entries from a cloud storage provider into index records. Directories become folder
 * indexes. Files become message indexes: their content is downloaded and handed to the base class
 * parser. In partial indexing mode, a message already indexed under the same storage id and item
 * id is reused. Its scan time and access list are refreshed instead of downloading it again.
 * Per-item failures are logged and produce null, but cancellation and errors that carry an
 * integration-token-missing exception reach the caller.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Scanning;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal abstract class CloudEntriesEnumerator : EntriesEnumerator
{
    ILogger<CloudEntriesEnumerator> _logger;
    ICloudStorageProvider _cloudStorageProvider;
    readonly ISearcherFactory searcherFactory;

    protected CloudEntriesEnumerator(
            ILogger<CloudEntriesEnumerator> logger,
            ILogger<EntriesEnumerator> entriesLogger,
            IFileParserFactory<MessageIndex> messageFileParserFactory,
            ISearcherFactory searcherFactory,
            ICloudStorageProvider cloudStorageProvider)
            : base(entriesLogger, messageFileParserFactory, searcherFactory)
    {
        this._logger = logger;
        _cloudStorageProvider = cloudStorageProvider;
        this.searcherFactory = searcherFactory;
    }

    /// <summary>
    /// Returns null whenever the scan mode excludes the entry's kind. For example, with only
    /// ScanMode.Folders set, a file entry returns null before any download is attempted.
    /// </summary>
    protected async Task<BaseIndex?> CreateIndex(
        StorageScanOptions scanOptions,
        StorageItemEntry entry,
        StorageDescriptor storageDescriptor,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default)
    {
        var scanFolders = scanOptions.ScanMode.HasFlag(ScanMode.Folders);
        var scanMessages = scanOptions.ScanMode.HasFlag(ScanMode.Messages);

        if (entry.IsDirectory)
        {
            return scanFolders
                ? CreateFolderIndex(CreateFolderEntry(entry, acl), scanOptions)
                : null;
        }

        return scanMessages
            ? await GetOrCreateMessageIndex(entry, storageDescriptor, scanOptions, acl, cancellationToken)
            : null;
    }

    /// <summary>
    /// Returns the existing index, a freshly parsed one, or null when the content is missing or
    /// processing failed.
    /// </summary>
    async Task<BaseIndex?> GetOrCreateMessageIndex(
        StorageItemEntry entry,
        StorageDescriptor storageDescriptor,
        StorageScanOptions scanOptions,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Partial mode skips the download entirely when the item id is already indexed for
            // this storage, so unchanged items cost one search instead of a transfer.
            if (scanOptions.IndexingMode == IndexingMode.Partial && TryGetIndexedMessageByItemId(out var indexedMessage, storageDescriptor.StorageId, entry.ItemId))
            {
                indexedMessage.ScanTime = scanOptions.ScanTime;
                // The access list is replaced only when it differs ignoring order and case, as
                // HasSameAcl decides.
                if (!HasSameAcl(indexedMessage.Acl, acl))
                {
                    indexedMessage.SetAcl(acl);
                }

                return indexedMessage;
            }

            // Narrows the storage descriptor to this single item so the provider downloads only
            // its content.
            var descriptor = storageDescriptor.WithItemId(entry.ItemId);
            // The stream is disposed when this method returns, which is safe because
            // CreateMessageIndex parses synchronously and has finished reading by then.
            await using var messageContent = await _cloudStorageProvider.DownloadMessageContent(
                descriptor,
                cancellationToken);

            // Missing content is treated as nothing to index rather than as an error.
            if (messageContent is null)
            {
                return null;
            }

            var fileEntry = CreateMessageEntry(entry, acl);
            return CreateMessageIndex(fileEntry, scanOptions, cancellationToken, messageContent);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so an aborted scan stops instead of being logged as an item
            // failure.
            throw;
        }
        catch (Exception ex) when (IntegrationTokenNotFoundException.Find(ex) is null)
        {
            // Reached only when the filter finds no integration-token-missing exception inside ex.
            // Such errors propagate so the whole scan can react, while any other error only drops
            // this item.
            _logger.Error(ex, $"Error on processing item: \"{entry.Path}\". StorageId: \"{scanOptions.StorageId}\"");
        }

        return null;
    }

    /// <summary>
    /// Lookup by provider item id, unlike the base class lookup by path, so a renamed or moved item
    /// still matches its existing index.
    /// </summary>
    bool TryGetIndexedMessageByItemId(
        [NotNullWhen(true)] out MessageIndex? messageIndex, Guid storageId, string itemId)
    {
        var searcher = searcherFactory.GetMessageSearcher();
        messageIndex = searcher.SearchByStorageIdAndItemId(storageId, itemId);

        return messageIndex is not null;
    }
}
