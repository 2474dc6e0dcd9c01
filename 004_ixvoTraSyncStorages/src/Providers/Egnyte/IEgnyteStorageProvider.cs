/*
 * Declares the Egnyte operations a cloud storage provider adds to ICloudStorageProvider: loading
 * users and groups, resolving view permissions from them, enumerating items and fetching a folder.
 */
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Storages.Providers.Egnyte;

public interface IEgnyteStorageProvider : ICloudStorageProvider
{
    Task<List<EgnyteUser>> GetUsers(StorageDescriptor storageDescriptor);

    Task<List<EgnyteGroup>> GetGroups(StorageDescriptor storageDescriptor);

    /// <summary>
    /// Takes the lists returned by GetUsers and GetGroups, which are assignable to IReadOnlyList,
    /// so those are loaded first and passed in.
    /// </summary>
    Task<AclResult> GetUsersWithViewPermissionAsync(IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// onlyFolders defaults to true unless the caller passes false.
    /// </summary>
    IAsyncEnumerable<StorageItemEntry> EnumerateItems(StorageDescriptor storageDescriptor, bool onlyFolders = true, CancellationToken cancellationToken = default);

    Task<StorageItemEntry> GetFolder(StorageDescriptor parentStorageDescriptor);
}
