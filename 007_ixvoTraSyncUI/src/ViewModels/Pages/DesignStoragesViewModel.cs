/*
 * Builds a storages page with a sample email and four sample storages to preview: a default item,
 * a named one, a deletable published one and a publishable unpublished one.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

internal class DesignStoragesViewModel : StoragesViewModel
{
    public DesignStoragesViewModel()
    {
        Email = "test@test.com";
        Storages.Add(new DesignStorageItemViewModel());
        Storages.Add(new DesignStorageItemViewModel{Name = @"D:\test"});
        Storages.Add(new DesignStorageItemViewModel{Name = @"D:\test\delete me", CanDeleteStorage = true, IsPublished = true, IsBroken = false});
        Storages.Add(new DesignStorageItemViewModel{Name = @"D:\test\publish me", CanDeleteStorage = true, CanPublishStorage = true, IsPublished = false});
    }
}
