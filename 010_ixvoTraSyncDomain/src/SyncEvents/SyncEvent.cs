/*
 * Abstract base for sync events whose primary constructor seeds the id, user, storage and status;
 * all of them stay settable.
 */
using System;

namespace ixvoTra.Sync.Domain.SyncEvents;

public abstract class SyncEvent(Guid id, Guid userId, Guid storageId, SyncEventStatus status)
{
    public Guid Id { get; set; } = id;
    public Guid UserId { get; set; } = userId;
    public Guid StorageId { get; set; } = storageId;
    public SyncEventStatus Status { get; set; } = status;
}
