/*
 * Records one message event: user, storage, message id and subject, uploader type, whether it was
 * filed, and destination.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.SyncEvents;

public interface ISyncEventsService
{
    Task AddMessageEventAsync(
        Guid userId,
        Guid storageId,
        string messageId,
        string messageSubject,
        TypeUploader typeUploader,
        bool filed,
        string destination
    );
}
