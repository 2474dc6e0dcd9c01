/*
 * Declares the SharePoint operations a provider adds to ICloudStorageProvider: listing sites,
 * fetching one item, walking drive items under the given paths, resolving a path into its segment
 * entries, and computing view permissions.
 */
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.Providers.SharePoint;

public interface ISharePointStorageProvider : ICloudStorageProvider
{
    IAsyncEnumerable<StorageItemEntry> EnumerateSites(StorageDescriptor storageDescriptor, CancellationToken cancellationToken);

    Task<SharePointItem> GetItem(StorageDescriptor storageDescriptor);

    /// <summary>
    /// canEnumerateChildren is an optional per-entry predicate that defaults to null, and it
    /// follows the cancellation token in the parameter order.
    /// </summary>
    IAsyncEnumerable<StorageItemEntry> EnumerateDriveItems(StorageDescriptor storageDescriptor, string baseUrl, IReadOnlyList<string> paths, CancellationToken cancellationToken = default, System.Func<StorageItemEntry, bool> canEnumerateChildren = null);

    Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path, string baseUrl, bool createIfNotExists, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a SharePointAclCache as its first argument, so one cache instance can be passed into
    /// several calls.
    /// </summary>
    Task<AclResult> GetUsersWithViewPermissionAsync(SharePointAclCache cache, StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default);
}
