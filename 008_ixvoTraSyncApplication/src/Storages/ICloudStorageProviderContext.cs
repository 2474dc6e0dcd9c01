/*
 * Cloud storage operations behind one interface: reading content, getting a message download URL,
 * uploading, resolving paths and folders, and listing users with view permission. GetContent and
 * GetMessageDownloadUrl take the storage id, storage type and service endpoint directly. The other
 * calls take a StorageDescriptor. Only GetContent accepts an optional integration token.
 */
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Storages;

public interface ICloudStorageProviderContext
{
    Task<Stream> GetContent(string path, Guid storageId, StorageType type, string serviceEndpoint, string? integrationToken = null);

    Task<string> GetMessageDownloadUrl(string token, string path, Guid storageId, StorageType type, string serviceEndpoint);

    /// <summary>
    /// The upload returns an UploadResult wrapping the created StorageItemEntry.
    /// </summary>
    Task<UploadResult<StorageItemEntry>> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream, string name, CancellationToken cancellationToken = default);

    Task<string> GetPathAsync(StorageDescriptor storageDescriptor);

    /// <summary>
    /// createIfNotExists defaults to false.
    /// </summary>
    Task<StorageItemEntry> GetFolderByPathAsync(StorageDescriptor storageDescriptor, string path, bool createIfNotExists = false, CancellationToken cancellationToken = default);

    Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default);
}
