/*
 * Decides where the app goes at start. Once the page is shown, it checks for a stored access token
 * in the background. It switches to the login page when there is no token, or to the storages page
 * otherwise. Failures are logged, shown as a notification, and end the loading state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal partial class LoadingViewModel : PageViewModel
    {
        private readonly ILogger<LoadingViewModel> logger;
        private readonly IOAuthSettingsService ioAuthSettingsService;
        private readonly INotificationService notificationService;
        private readonly IPageSwitcherService pageSwitcherService;

        /// <summary>
        /// Gets or sets a value indicating whether chceck if app is loading.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        public LoadingViewModel(ILogger<LoadingViewModel> logger, IOAuthSettingsService ioAuthSettingsService, INotificationService notificationService, IPageSwitcherService pageSwitcherService)
        {
            this.logger = logger;
            this.ioAuthSettingsService = ioAuthSettingsService;
            this.notificationService = notificationService;
            this.pageSwitcherService = pageSwitcherService;

            // Set on the field so the page starts in the loading state without raising a change
            // notification.
            _isLoading = true;
        }

        public override string Name => "LoadingPage";

        public override void OnPageSwitch(ISwitchModel switchModel)
        {
            // The switch model is ignored. The check runs on a pool thread and is not awaited, so
            // its errors are handled inside LoadingProcess.
            Task.Run(LoadingProcess);
        }

        [RelayCommand]
        private async Task LoadingProcess()
        {
            try
            {
                this.IsLoading = true;
                if (await this.ioAuthSettingsService.GetAccessToken(forceRefresh: false) == null)
                {
                    this.pageSwitcherService.SwitchPage<LoginViewModel>();
                }
                else
                {
                    this.pageSwitcherService.SwitchPage<StoragesViewModel>();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "", nameof(LoadingProcess));
                this.notificationService.Show(ex);
                // Only a failure sets IsLoading to false, and LoadingProcessCommand can run the
                // check again.
                this.IsLoading = false;
            }
        }
    }
}
