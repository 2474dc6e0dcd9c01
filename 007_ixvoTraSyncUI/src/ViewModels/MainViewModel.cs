/*
 * Hosts the current page and a status line made of a bottom text and a color for the hub
 * connection. The constructor registers this object with the page switcher, subscribes to
 * connection changes and opens the loading page. InitializeAsync then fills the bottom text with
 * version and instance info and applies the current connection state. Dispose ends the connection
 * subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Domain.Hubs;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Avalonia.Media;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IPageHoster, IDisposable
    {
        private readonly IPageSwitcherService pageSwitcherService;
        private readonly IVersionService versionService;
        private readonly ISyncIdentityService syncIdentityService;
        private readonly IFetchHub fetchHub;
        private readonly ILogger<MainViewModel> logger;
        /// <summary>
        /// Holds the handle from subscribing to ConnectionStateChanged so that Dispose can end it.
        /// </summary>
        private readonly IDisposable subscription;

        [ObservableProperty]
        private IPageViewModel currentPage = null!;

        [ObservableProperty]
        private string bottomText = null!;

        [ObservableProperty]
        private IBrush connectionStateColor = Brushes.Gray;

        /// <summary>
        /// Leaves all services and the subscription unset, so derived classes that use it must set
        /// page, text and color themselves.
        /// </summary>
        protected MainViewModel()
        {
        }

        public MainViewModel(IPageSwitcherService pageSwitcherService, IVersionService versionService, ISyncIdentityService syncIdentityService, ILogger<MainViewModel> logger, IFetchHub fetchHub)
        {
            this.pageSwitcherService = pageSwitcherService;
            this.versionService = versionService;
            this.syncIdentityService = syncIdentityService;
            this.logger = logger;
            this.fetchHub = fetchHub;
            this.pageSwitcherService.Register(this);

            subscription = this.fetchHub.ConnectionStateChanged.Subscribe(OnConnectionChanged);

            // A null switch model is passed, and the loading page does not read it.
            pageSwitcherService.SwitchPage<LoadingViewModel>(null!);
        }

        private void OnConnectionChanged(ConnectionState value)
        {
            // Any state other than Connected or Reconnecting, including unknown values, shows red.
            ConnectionStateColor = value switch
            {
                ConnectionState.Connected => Brushes.Green,
                ConnectionState.Disconnected => Brushes.Red,
                ConnectionState.Reconnecting => Brushes.Yellow,
                _ => Brushes.Red
            };
        }

        public async Task InitializeAsync()
        {
            try
            {
                // Version info is shown first, so the line is already filled if the awaited calls
                // below fail.
                BottomText = versionService.GetCommonInfo();

                // The current state is read and applied directly rather than waiting for the next
                // ConnectionStateChanged event.
                ConnectionState connectionState = await fetchHub.GetConnectionState();
                OnConnectionChanged(connectionState);

                string instanceId = await syncIdentityService.GetShortInstanceIdAsString();

                // The final text is the version info, a comma and the short instance id.
                BottomText = $"{versionService.GetCommonInfo()}, {instanceId}";
            }
            catch (RpcException ex)
            {
                logger.Error(ex, "Cannot initialize main view from gRPC service.", nameof(InitializeAsync));
                // A gRPC failure keeps the version info, marks the instance as unavailable and
                // shows the connection as down.
                BottomText = $"{versionService.GetCommonInfo()}, instance unavailable";
                OnConnectionChanged(ConnectionState.Disconnected);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Main view initialization failed.", nameof(InitializeAsync));
                BottomText = versionService.GetCommonInfo();
                OnConnectionChanged(ConnectionState.Disconnected);
            }
        }

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
