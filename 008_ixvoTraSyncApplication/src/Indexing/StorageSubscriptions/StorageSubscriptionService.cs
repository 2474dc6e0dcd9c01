/*
 * Queues folder change events from storages and applies them to the Lucene folder and message
 * indexes on a background loop. HandleEvents may be called by several callers and writes into an
 * unbounded channel. ExecuteAsync is the channel's only reader and takes events one at a time,
 * stamping each with the current UTC ticks as its scan time. Inserts work out which identities may
 * view the folder and enqueue a FolderIndex on the folder worker. Deletes ask both the folder and
 * message workers to remove entries on the folder's path. Once the loop ends the channel is
 * completed, so later events are dropped with a warning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.OAuth;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.StorageSubscriptions;

internal class StorageSubscriptionService : BackgroundService, IStorageSubscriptionService
{
    private readonly ILogger<StorageSubscriptionService> _logger;
    private readonly ILuceneBackgroundWorker<FolderIndex> _folderLuceneBackgroundWorker;
    private readonly ILuceneBackgroundWorker<MessageIndex> _messageLuceneBackgroundWorker;
    private readonly ICloudStorageProviderContext _cloudStorageProviderContext;
    private readonly Channel<StorageSubscriptionEventDto> _channel;

    public StorageSubscriptionService(
        ILogger<StorageSubscriptionService> logger,
        ILuceneBackgroundWorker<FolderIndex> folderLuceneBackgroundWorker,
        ILuceneBackgroundWorker<MessageIndex> messageLuceneBackgroundWorker,
        ICloudStorageProviderContext cloudStorageProviderContext)
    {
        _logger = logger;
        _folderLuceneBackgroundWorker = folderLuceneBackgroundWorker;
        _messageLuceneBackgroundWorker = messageLuceneBackgroundWorker;
        _cloudStorageProviderContext = cloudStorageProviderContext;

        // Because the channel is unbounded, TryWrite never fails for lack of space and fails only
        // after completion. SingleReader matches ExecuteAsync as the sole consumer. SingleWriter
        // is false because HandleEvents can run concurrently.
        _channel = Channel.CreateUnbounded<StorageSubscriptionEventDto>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    }

    /// <summary>
    /// Returns as soon as the events are queued, before any of them has been processed.
    /// </summary>
    public void HandleEvents(List<StorageSubscriptionEventDto> eventsDto)
    {
        foreach (var ev in eventsDto)
        {
            if (!_channel.Writer.TryWrite(ev))
            {
                _logger.Warning(
                    $"Channel is closed, dropping event: FolderName: \"{ev.FolderIndexDto.Name}\", IndexingOperationType: \"{ev.IndexOperationType}\"");
            }
        }
    }

    /// <summary>
    /// A failed item is logged and the loop goes on with the next. When the loop ends, the finally
    /// block closes the channel so later events are rejected instead of piling up unread.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var item in _channel.Reader.ReadAllAsync(stoppingToken))
            {
                // The timestamp is taken when the item is dequeued, not when HandleEvents received
                // it.
                var scanTimestamp = DateTime.UtcNow.Ticks;
                try
                {
                    await ProcessItem(item, scanTimestamp);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to process storage event: FolderName: \"{item.FolderIndexDto.Name}\", IndexingOperationType: \"{item.IndexOperationType}\"");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error in storage events processor");
        }
        finally
        {
            _channel.Writer.TryComplete();
        }
    }

    private async Task ProcessItem(StorageSubscriptionEventDto eventDto, long scanTimestamp)
    {
        // Operation types other than Insert and Delete are ignored without logging.
        switch (eventDto.IndexOperationType)
        {
            case IndexOperationType.Insert:
                await InsertFolderItem(eventDto.FolderIndexDto, eventDto.IntegrationProfileId, eventDto.AccessToken, eventDto.OutlookAccessToken,
                    scanTimestamp, eventDto.ServiceEndpoint);
                break;
            case IndexOperationType.Delete:
                DeleteFolderItem(eventDto.FolderIndexDto);
                break;
        }
    }

    private async Task InsertFolderItem(FolderIndexDto folderIndexDto, string integrationProfileId, string accessToken,
        string outlookToken, long scanTime, string serviceEndpoint)
    {
        IReadOnlyList<string> accessibleForUsers;
        // With an access token, the provider is asked which users can view the folder. Without
        // one, only the integration profile id is granted access.
        if (accessToken != null)
        {
            var storageDescriptor =
                new StorageDescriptor(folderIndexDto.StorageId, folderIndexDto.StorageType, folderIndexDto.ItemId,
                        accessToken, serviceEndpoint)
                    { OutlookAccessToken = outlookToken };
            var accessibleForUsersResult =
                await _cloudStorageProviderContext.GetUsersWithViewPermissionAsync(storageDescriptor,
                    integrationProfileId);

            accessibleForUsers = accessibleForUsersResult.IdentityIds.ToList();
        }
        else
        {
            accessibleForUsers = [integrationProfileId];
        }

        // Inserted folders are always marked not read-only and get an empty reference number.
        var folderIndex = new FolderIndex(folderIndexDto.Path, folderIndexDto.StorageId, folderIndexDto.Name,
            folderIndexDto.ItemId, folderIndexDto.WebUrl, accessibleForUsers,
            false, string.Empty) { ScanTime = scanTime };

        _folderLuceneBackgroundWorker.EnqueueIndexForInsert(folderIndex);

        _logger.Info(
            $"Folder \"{folderIndexDto.Name}\" has been added. Path \"{folderIndexDto.Path}\", Storage Id: \"{folderIndexDto.StorageId}\"");
    }

    private void DeleteFolderItem(FolderIndexDto folderIndexDto)
    {
        // This FolderIndex is built only to supply the path for the log message and is not passed
        // to either worker.
        var folderIndex =
            new FolderIndex(folderIndexDto.Path, folderIndexDto.StorageId, folderIndexDto.Name,
                folderIndexDto.ItemId, string.Empty, [], false, string.Empty);

        // The same storage and path go to both workers, so message entries are removed along with
        // folder entries.
        _folderLuceneBackgroundWorker.DeleteIndexesOnPath(folderIndexDto.StorageId, folderIndexDto.Path);
        _messageLuceneBackgroundWorker.DeleteIndexesOnPath(folderIndexDto.StorageId, folderIndexDto.Path);

        _logger.Info($"Folder \"{folderIndexDto.Name}\" has been deleted. Path \"{folderIndex.Path}\"");
    }
}
