/*
 * Shows the storage page with a sample storage item and no page switcher service.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

internal class DesignStorageViewModel : StorageViewModel
{
    public DesignStorageViewModel()
    {
        StorageItemViewModel = new DesignStorageItemViewModel();
    }
}
