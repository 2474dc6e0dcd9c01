using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Storages.Core;

/// <summary>
/// Operations each cloud document store implements for download, upload, path lookup and access
/// lists.
/// </summary>
public interface ICloudStorageProvider
{
    public Task<Stream> DownloadMessageContent(StorageDescriptor storageDescriptor,
        CancellationToken cancellationToken = default);

    public Task<string> GetMessageDownloadUrl(StorageDescriptor storageDescriptor);

    Task<StorageItemEntry> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream,
        string name, CancellationToken cancellationToken);
    
    /// <summary>
    /// Resolves a path into its segment entries; with createIfNotExists true, missing folders are
    /// created instead of being reported as absent.
    /// </summary>
    public Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path,
        bool createIfNotExists = false, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Retrieves the full path of the specified folder within the document management storage.
    /// </summary>
    /// <param name="storageDescriptor">
    /// Contains storage identifiers and authentication credentials required to navigate the storage hierarchy.
    /// </param>
    /// <returns>The full path of the folder, which may be empty if the folder is at the root level.</returns>
    public Task<string> GetPathAsync(StorageDescriptor storageDescriptor);

    /// <summary>
    /// Retrieves an access control list containing users with View permission or higher for the specified project.
    /// </summary>
    /// <param name="storageDescriptor">
    /// An object containing storage-specific credentials and settings required to access the document management system.
    /// </param>
    /// <param name="integrationProfileId">
    /// The unique identifier of the integration profile within the Sync platform.
    /// </param>
    /// <returns>
    /// An AccessControlList containing users and groups with View permission or higher.
    /// </returns>
    public  Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default);
}
