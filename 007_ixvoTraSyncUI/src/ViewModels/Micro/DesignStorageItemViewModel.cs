/*
 * Fills a storage item with fixed sample values through the parameterless constructor. The state
 * flags it sets are all true, the name is a long path, the folder count is 554, the storage type
 * is FileSystem and the web address is empty.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.UI.ViewModels.Micro;

public class DesignStorageItemViewModel : StorageItemViewModel
{
    public DesignStorageItemViewModel()
    {
        Name = @"C:\Users\testuser\longname\longname\longname\longname\longname\longname";
        IsPublished = true;
        CanDeleteStorage = true;
        CanPublishStorage = true;
        IsBroken = true;
        IsScanningFolders = true;
        IndexedFoldersCount = 554;
        IsOwnStorage = true;
        OwnerUser = "testuser";
        WebUrl = string.Empty;
        StorageType = StorageType.FileSystem;
    }
}
