using System.Net;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using Microsoft.Extensions.DependencyInjection;
using Refit;

namespace ixvoTra.Sync.Application.Storages;

/// <summary>
/// Server-side context: each call goes to the cloud storage provider registered under the storage
/// type. A message path here is the path the index keeps for the message; the provider is asked by
/// the item id indexed with it.
/// </summary>
internal class CloudStorageProviderContext : ICloudStorageProviderContext
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISearcherFactory _searcherFactory;

    public CloudStorageProviderContext(IServiceProvider serviceProvider, ISearcherFactory searcherFactory)
    {
        _serviceProvider = serviceProvider;
        _searcherFactory = searcherFactory;
    }

    public Task<Stream> GetContent(string path, Guid storageId, StorageType type, string serviceEndpoint, string? integrationToken = null)
    {
        return GetProvider(type).DownloadMessageContent(new StorageDescriptor(storageId, type, ItemIdOf(storageId, path), integrationToken, serviceEndpoint));
    }

    public Task<string> GetMessageDownloadUrl(string token, string path, Guid storageId, StorageType type, string serviceEndpoint)
    {
        return GetProvider(type).GetMessageDownloadUrl(new StorageDescriptor(storageId, type, ItemIdOf(storageId, path), token, serviceEndpoint));
    }

    /// <summary>
    /// A refusal by the storage gives ErrorForbidden and no entry gives Error; other failures are
    /// thrown.
    /// </summary>
    public async Task<UploadResult<StorageItemEntry>> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream, string name, CancellationToken cancellationToken = default)
    {
        try
        {
            var entry = await GetProvider(storageDescriptor.StorageType).UploadFileAsync(storageDescriptor, stream, name, cancellationToken);

            return entry is null
                ? new UploadResult<StorageItemEntry>(UploadResultStatus.Error)
                : new UploadResult<StorageItemEntry>(entry, UploadResultStatus.Success);
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden)
        {
            return new UploadResult<StorageItemEntry>(UploadResultStatus.ErrorForbidden);
        }
    }

    public Task<string> GetPathAsync(StorageDescriptor storageDescriptor)
    {
        return GetProvider(storageDescriptor.StorageType).GetPathAsync(storageDescriptor);
    }

    /// <summary>
    /// Returns the last folder of the path, or null when the path is not found.
    /// </summary>
    public async Task<StorageItemEntry> GetFolderByPathAsync(StorageDescriptor storageDescriptor, string path, bool createIfNotExists = false, CancellationToken cancellationToken = default)
    {
        var segments = await GetProvider(storageDescriptor.StorageType)
            .FindPathSegments(storageDescriptor, path, createIfNotExists, cancellationToken);

        return segments.LastOrDefault();
    }

    public Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default)
    {
        return GetProvider(storageDescriptor.StorageType)
            .GetUsersWithViewPermissionAsync(storageDescriptor, integrationProfileId, cancellationToken);
    }

    /// <summary>
    /// A path the index does not hold is taken as the item id itself.
    /// </summary>
    private string ItemIdOf(Guid storageId, string path)
    {
        return _searcherFactory.GetMessageSearcher().SearchByStorageIdAndPath(storageId, path)?.ItemId ?? path;
    }

    private ICloudStorageProvider GetProvider(StorageType type)
    {
        return _serviceProvider.GetRequiredKeyedService<ICloudStorageProvider>(type);
    }
}
