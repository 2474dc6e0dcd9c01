/*
 * Shows details of one location item, taken from the switch model when the page opens. Values can
 * be copied to the clipboard with a success notification, and a command returns to folder search.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.Notifications;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal partial class LocationItemInfoViewModel : PageViewModel
    {
        [ObservableProperty]
        private LocationItemViewModel locationItemViewModel = null!;

        [ObservableProperty]
        private StorageDto storage = null!;

        private readonly IPageSwitcherService pageSwitcherService;
        private readonly INotificationService notificationService;

        /// <inheritdoc/>
        public override string Name { get; } = "LocationItemInfoPage";

        [ObservableProperty]
        private bool _isLoading = true;

        [RelayCommand]
        private void GoToFolderSearch()
        {
            this.pageSwitcherService.SwitchPage<FolderSearchViewModel>();
        }

        /// <summary>
        /// Takes the bound value as an object and copies its ToString text, so values of any type
        /// can be passed.
        /// </summary>
        [RelayCommand]
        private void CopyToClipboard(object value)
        {
            string? textValue = value?.ToString();
            // Null, empty or whitespace-only text copies nothing and shows no notification.
            if (string.IsNullOrWhiteSpace(textValue))
            {
                return;
            }

            WindowsClipboard.SetText(textValue);
            this.notificationService.Show(new Notification("Copied", "Value copied to Clipboard!", NotificationType.Success));
        }

        public LocationItemInfoViewModel(IPageSwitcherService pageSwitcherService, INotificationService notificationService)
        {
            this.pageSwitcherService = pageSwitcherService;
            this.notificationService = notificationService;
        }

        public override void OnPageSwitch(ISwitchModel switchModel)
        {
            // Only a LocationItemInfoSwitchModel supplies an item. Any other model, or null,
            // clears LocationItemViewModel, so the details of a previously opened item are not
            // kept.
            if (switchModel is LocationItemInfoSwitchModel locationItemInfoSwitchModel)
            {
                LocationItemViewModel = locationItemInfoSwitchModel.LocationItemViewModel;
                return;
            }

            LocationItemViewModel = null!;
        }
    }
}
