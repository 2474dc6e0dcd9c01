/*
 * Sync event for one message that adds a message id, subject and uploader kind through the
 * constructor. Storage name and type, destination, sync version, and create and update times are
 * set afterwards.
 */
using System;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Domain.SyncEvents;

public class SyncMessageEvent : SyncEvent
{
    public SyncMessageEvent(Guid id, Guid userId, Guid storageId, SyncEventStatus status, string messageId, string messageSubject,
        TypeUploader typeUploader) : base(id, userId, storageId, status)
    {
        MessageId = messageId;
        MessageSubject = messageSubject;
        TypeUploader = typeUploader;
    }

    public string? StorageName { get; set; }
    public StorageType? StorageType { get; set; }
    public string MessageId { get; set; }
    public string? MessageSubject { get; set; }
    public string? Destination { get; set; }
    public string? SyncVersion { get; set; }
    public TypeUploader TypeUploader { get; set; }
    /// <summary>
    /// Not set by the constructor, so both stay DateTime.MinValue until assigned.
    /// </summary>
    public DateTime CreateAt { get; set; }
    public DateTime UpdateAt { get; set; }
}
