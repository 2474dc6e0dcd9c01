/*
 * Records one filing attempt as a message event. The storage is looked up first for its display
 * title and type, then a new event with its own id and a single timestamp is inserted.
 */
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.SyncEvents;

namespace ixvoTra.Sync.Application.SyncEvents;

/// <summary>
/// Stores one message event a filing in the local event database. The storage's name and type are
/// taken from the storages cache.
/// </summary>
internal class SyncEventsService : ISyncEventsService
{
    private readonly ISyncMessageEventRepository _syncMessageEventRepository;
    private readonly IStoragesService _storagesService;

    public SyncEventsService(
        ISyncMessageEventRepository syncMessageEventRepository,
        IStoragesService storagesService)
    {
        _syncMessageEventRepository = syncMessageEventRepository;
        _storagesService = storagesService;
    }

    public async Task AddMessageEventAsync(
        Guid userId,
        Guid storageId,
        string messageId,
        string messageSubject,
        TypeUploader typeUploader,
        bool filed,
        string destination)
    {
        // A storage missing from the cache leaves name and type null, and the event is still
        // stored.
        var storage = await _storagesService.GetStorage(storageId);
        // Read once so that CreateAt and UpdateAt are equal.
        var now = DateTime.UtcNow;

        // The filed flag picks Success or Failure; a fresh Guid per call means repeating a call
        // stores a second event.
        var syncMessageEvent = new SyncMessageEvent(
            Guid.NewGuid(),
            userId,
            storageId,
            filed ? SyncEventStatus.Success : SyncEventStatus.Failure,
            messageId,
            messageSubject,
            typeUploader)
        {
            StorageName = storage?.GetDisplayTitle(),
            StorageType = storage?.Type,
            Destination = destination,
            CreateAt = now,
            UpdateAt = now
        };

        await _syncMessageEventRepository.InsertAsync(syncMessageEvent);
    }
}
