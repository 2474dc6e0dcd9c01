/*
 * Contract for saving attachments. One method extracts and saves every attachment of a message
 * through a save context; the other writes a single attachment stream to its storage.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Attachments;

internal interface IAttachmentSaverService
{
    Task Save<TSaveAttachmentsContext>(
        TSaveAttachmentsContext saveAttachmentsContext,
        Stream mailStream,
        IReadOnlyList<LicenseFeature> features,
        CancellationToken cancellationToken)
        where TSaveAttachmentsContext : BaseSaveMessageAttachmentsContext;

    Task Save(
        SavedAttachmentDto attachment,
        StorageAccessTokenDto accessTokenDto,
        Stream attachmentStream,
        string baseFolderPath,
        CancellationToken cancellationToken);
}
