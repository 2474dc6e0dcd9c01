/*
 * Refit interface for the backend under /api/app. It adds storage, user profile, user option and
 * file-system download endpoints to the shared client. Refit generates each HTTP call from the
 * attributes, and AliasAs binds each Guid to its route placeholder.
 */
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.HttpClients;
using Refit;

namespace ixvoTra.Sync.Application.HttpClients;

public interface IFetchClient : IFetchSharedClient
{
    /// <summary>
    /// On a GET, Refit sends the GetListInput object's properties as query string parameters.
    /// </summary>
    [Get("/api/app/storages")]
    Task<IReadOnlyCollection<StorageDto>> GetStorages(GetListInput getListInput, CancellationToken cancellationToken);

    [Get("/api/app/users/profile")]
    Task<UserProfile> GetUserProfile(CancellationToken cancellationToken);

    /// <summary>
    /// Methods without a CancellationToken parameter cannot be cancelled by the caller.
    /// </summary>
    [Post("/api/app/file-system-storage")]
    Task<StorageDto> CreateFileSystemStorage(CreateFileSystemStorageInput input);

    /// <summary>
    /// Returning IApiResponse lets the caller check the status of a failed delete instead of
    /// catching an exception.
    /// </summary>
    [Delete("/api/app/storages/{id}")]
    Task<IApiResponse> DeleteStorage([AliasAs("id")] Guid id);

    [Get("/api/app/file-system-storage/saved-messages")]
    Task<SavedMessageAggregateDto> GetSavedMessages();

    [Get("/api/app/file-system-storage/saved-attachments")]
    Task<ListResultDto<SavedAttachmentDto>> GetSavedAttachments();

    /// <summary>
    /// The storage id sits in the route, while CompleteDownloadMessage sends its input as the
    /// request body.
    /// </summary>
    [Post("/api/app/file-system-storage/{id}/complete-download-attachment")]
    Task CompleteDownloadAttachment([AliasAs("id")] Guid id);

    [Post("/api/app/file-system-storage/complete-download-message")]
    Task CompleteDownloadMessage(CompleteDownloadMessageInput completeDownloadMessageInput);

    [Post("/api/app/storages/publish/{storageId}")]
    Task PublishStorage([AliasAs("storageId")] Guid storageId);

    [Post("/api/app/storages/unpublish/{storageId}")]
    Task UnpublishStorage([AliasAs("storageId")] Guid storageId);

    [Get("/api/app/user-options")]
    Task<UserOptionsDto> GetUserOptions();

    [Get("/api/app/user-options/cloud-storage-folder-paths-option-by-storage-id/{storageId}")]
    Task<IReadOnlyList<string>> GetCloudStorageFolderPathsOptionByStorageId([AliasAs("storageId")] Guid storageId);

    [Put("/api/app/storages/storage")]
    Task<ResultDto<StorageDto>> UpdateStorage(UpdateStorageDto dto);
}
