/*
 * Declares the Autodesk operations a cloud storage provider adds to ICloudStorageProvider:
 * enumerating projects and items, fetching a folder, listing project users and resolving which
 * users can view a storage.
 */
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.Providers.Autodesk;

public interface IAutodeskStorageProvider : ICloudStorageProvider
{
    IAsyncEnumerable<StorageItemEntry> EnumerateItems(StorageDescriptor storageDescriptor, IReadOnlyDictionary<string, string> queries = default, CancellationToken cancellationToken = default);

    IAsyncEnumerable<StorageItemEntry> EnumerateProjects(StorageDescriptor storageDescriptor, CancellationToken cancellationToken);

    Task<StorageItemEntry> GetFolder(StorageDescriptor storageDescriptor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same list type that GetProjectUsers returns, so the project users can be loaded
    /// once and passed in.
    /// </summary>
    Task<AclResult> GetUsersWithViewPermissionAsync(IReadOnlyList<AutodeskUser> projectUsers, StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AutodeskUser>> GetProjectUsers(StorageDescriptor storageDescriptor, CancellationToken cancellationToken);
}
