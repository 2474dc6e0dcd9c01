/*
 * Carries the message and target for an attachment save. The base type holds only the message. One
 * subtype adds a cloud folder item id, path and access token; the other adds a local base folder.
 * The saver picks its branch from the runtime subtype.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Attachments;

internal abstract class BaseSaveMessageAttachmentsContext(
    SaveMessageDto message)
{
    public SaveMessageDto Message { get; } = message;
}

internal class SaveMessageAttachmentsToCloudContext(
    SaveMessageDto message,
    StorageAccessTokenDto accessTokenDto,
    string baseFolderItemId,
    string baseFolderPath) : BaseSaveMessageAttachmentsContext(message)
{
    public string BaseFolderItemId { get; } = baseFolderItemId;

    public string BaseFolderPath { get; set; } = baseFolderPath;

    public StorageAccessTokenDto AccessTokenDto { get; set; } = accessTokenDto;
}

internal class SaveMessageAttachmentsToFileSystemContext(
    SaveMessageDto message,
    string baseFolderPath) : BaseSaveMessageAttachmentsContext(message)
{
    public string BaseFolderPath { get; } = baseFolderPath;
}
