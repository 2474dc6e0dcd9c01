/*
 * Switch model that carries the StorageItemViewModel to switch to.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.Model;

internal class StorageSwitchModel : ISwitchModel
{
    public StorageSwitchModel(StorageItemViewModel storageItemViewModel)
    {
        StorageItemViewModel = storageItemViewModel;
    }

    public StorageItemViewModel StorageItemViewModel { get; }
}
