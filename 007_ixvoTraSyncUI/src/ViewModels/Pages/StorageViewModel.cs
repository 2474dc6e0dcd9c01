/*
 * Backs the storage page for one StorageItemViewModel, which arrives through the switch model when
 * the page switcher navigates here. GoToStoragesView goes to the storages page through the same
 * service.
 */
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Shared;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Micro;
using System.Runtime.CompilerServices;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

using CommunityToolkit.Mvvm.ComponentModel;

internal partial class StorageViewModel : PageViewModel
{
    [ObservableProperty]
    private StorageItemViewModel _storageItemViewModel;

    private readonly IPageSwitcherService _pageSwitcherService;

    public override string Name => "StoragePage";

    /// <summary>
    /// Leaves the page switcher unassigned. Subclasses set the item directly.
    /// </summary>
    protected StorageViewModel()
    {

    }

    public StorageViewModel(
        IPageSwitcherService pageSwitcherService)
    {
        _pageSwitcherService = pageSwitcherService;

    }

    /// <summary>
    /// Any switch model other than StorageSwitchModel, null included, clears the item, so a storage
    /// from an earlier visit is not left showing.
    /// </summary>
    public override void OnPageSwitch(ISwitchModel switchModel)
    {
        if (switchModel is StorageSwitchModel model)
        {
            StorageItemViewModel = model.StorageItemViewModel;
        }
        else
        {
            StorageItemViewModel = null;
        }
    }

    [RelayCommand]
    private void GoToStoragesView()
    {
        _pageSwitcherService.SwitchPage<StoragesViewModel>();
    }
}
