/*
 * drives the storages page: it keeps the Storages collection in line with the storages returned by
 * the storages service, adds new file-system storages chosen by the user, and handles logout.
 * Refresh is the one path that rebuilds the list; it runs behind a one-slot semaphore and is
 * started by page switches, the refresh command and pushes from the ui refresher subscription made
 * in the constructor. Configure and Deconfigure share one lock; they register the page with the
 * messenger and start or cancel a background loop that copies index counts and scanning flags onto
 * the existing item view models on the UI thread. Logout deconfigures before clearing credentials,
 * and Dispose ends the subscription and then the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Application.UIRefresher;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Messages;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Micro;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal partial class StoragesViewModel : PageViewModel, IDisposable, IRecipient<DeleteStorageMessage>
    {
        /// <summary>
        /// pause between two runs of the background loop, so counts and scanning flags lag the real
        /// state by up to about two seconds plus the time of one run.
        /// </summary>
        private static readonly TimeSpan updateStoragesTimeout = TimeSpan.FromSeconds(2);

        // cached here, since machine name is a syscall (Win32 GetComputerName).
        // this is fetched for every fs storage we add.
        private static readonly Lazy<string> machineNameLazy = new(Environment.MachineName);

        /// <summary>
        /// guards configured and the background update token/task pair; Configure and Deconfigure
        /// hold it while calling EnsureBackgroundUpdate and CancelBackgroundUpdate, which take it
        /// again - fine, since Monitor locks are reentrant.
        /// </summary>
        private readonly object configureLocker = new();
        // serializes refresh runs (Refresh),
        // so we don't access the storages collection from multiple refreshes at once.
        private readonly SemaphoreSlim refreshSemaphore = new(1, 1);

        /// <summary>
        /// true while the page is registered with the messenger and the background loop is running;
        /// lets repeated page switches skip the setup.
        /// </summary>
        private bool configured;

        /// <summary>
        /// token and task are set and cleared together, so both being null means no loop is
        /// running.
        /// </summary>
        private CancellationTokenSource? updateStoragesToken;
        private Task? updateStoragesTask;

        /// <summary>
        /// IMPORTANT: Storages is always accessed on the UI thread!
        /// </summary>
        public ObservableCollection<StorageItemViewModel> Storages { get; } = [];

        [ObservableProperty]
        private string? email;

        [ObservableProperty]
        private bool featureAutopilot;

        [ObservableProperty]
        private bool featureSearchMessages;

        [ObservableProperty]
        private bool isDialogOpened;

        [ObservableProperty]
        private string inputedFolderPath = null!;

        public override string Name => "StoragesPage";

        private readonly IDisposable subscriptionRefreshStorages;
        private readonly INotificationService notificationService;
        private readonly ILogger<StoragesViewModel> logger;
        private readonly IFetchClient fetchClient;
        private readonly IOAuthSettingsService oAuthSettingsService;
        private readonly IAccessTokenProvider accessTokenProvider;
        private readonly IPageSwitcherService pageSwitcherService;
        private readonly IFetchHub fetchHub;
        private readonly IFolderPicker folderPicker;
        private readonly IOptions<ServerConfig> serverOptions;
        private readonly IStoragesService storagesService;
        private readonly IStorageWatcherService storageWatcherService;
        private readonly IEnumerable<IIndexManager> indexManagers;
        private readonly IScanningService scanningService;
        private readonly IServiceProvider serviceProvider;
        private readonly IIndexCountsService indexCountsService;
        private readonly IProfileService profileService;
        private readonly IAutoIndexingService autoIndexingService;
        private readonly IFileManagerService fileManagerService;
        private readonly ISyncIdentityService syncIdentityService;

        /// <summary>
        /// null until the first successful GetCurrentInstanceId call, then holds that instance id.
        /// </summary>
        private Guid? currentInstanceId;

        /// <summary>
        /// parameterless constructor leaves every service field unset, so none of the commands or
        /// Refresh can run on an instance built through it.
        /// </summary>
        protected StoragesViewModel() { }

        public StoragesViewModel(
            INotificationService notificationService,
            ILogger<StoragesViewModel> logger,
            IFetchClient fetchClient,
            IOAuthSettingsService oAuthSettingsService,
            IAccessTokenProvider accessTokenProvider,
            IPageSwitcherService pageSwitcherService,
            IFetchHub fetchHub,
            IFolderPicker folderPicker,
            IOptions<ServerConfig> serverOptions,
            IStoragesService storagesService,
            IStorageWatcherService storageWatcherService,
            IEnumerable<IIndexManager> indexManagers,
            IScanningService scanningService,
            IServiceProvider serviceProvider,
            IIndexCountsService indexCountsService,
            IProfileService profileService,
            IAutoIndexingService autoIndexingService,
            IUIRefresherService uiRefresherService,
            IFileManagerService fileManagerService,
            ISyncIdentityService syncIdentityService)
        {
            // uiRefresherService isn't kept; only the subscription made below holds onto it.
            this.notificationService = notificationService;
            this.logger = logger;
            this.fetchClient = fetchClient;
            this.oAuthSettingsService = oAuthSettingsService;
            this.accessTokenProvider = accessTokenProvider;
            this.pageSwitcherService = pageSwitcherService;
            this.fetchHub = fetchHub;
            this.folderPicker = folderPicker;
            this.serverOptions = serverOptions;
            this.storagesService = storagesService;
            this.storageWatcherService = storageWatcherService;
            this.indexManagers = indexManagers;
            this.scanningService = scanningService;
            this.serviceProvider = serviceProvider;
            this.indexCountsService = indexCountsService;
            this.profileService = profileService;
            this.autoIndexingService = autoIndexingService;
            this.fileManagerService = fileManagerService;
            this.syncIdentityService = syncIdentityService;

            // the subscription is stored so Dispose can end it; until then every push from
            // RefreshStoragesChanged leads to a Refresh.
            subscriptionRefreshStorages =
                uiRefresherService.RefreshStoragesChanged.Subscribe(OnRefreshStorages);
        }

        /// <summary>
        /// pushes can arrive on any thread, so the refresh is posted to the UI thread, where
        /// Storages may be touched; the posted task isn't awaited, and errors are already handled
        /// inside Refresh.
        /// </summary>
        private void OnRefreshStorages(bool refreshCache)
        {
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Refresh(refreshCache, CancellationToken.None);
            });
        }

        /// <summary>
        /// the generated RefreshCommand takes the refreshCache flag as its parameter; the token
        /// comes from the command and is None when called from OnRefreshStorages.
        /// </summary>
        [RelayCommand]
        private async Task Refresh(bool refreshCache, CancellationToken cancellationToken)
        {
            // refresh gets triggered from different places (clicking refresh,
            // switching to the storages page, push from the ui refresher)
            // so serialize the whole operation instead of stacking these up.
            try
            {
                // if cancelled while waiting, the semaphore was never taken, so return here before
                // reaching the finally block that releases it.
                await refreshSemaphore.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // refreshCache is passed through to the storages service; the background loop
                // always passes false.
                IReadOnlyCollection<StorageDto> storageDtos =
                    await storagesService.GetStorages(refreshCache, cancellationToken);

                // the exceptions thrown here land in the general catch below, which logs them and
                // shows a notification instead of leaving the list half updated.
                if (storageDtos == null)
                {
                    throw new Exception("Can't get user storages!");
                }

                // the cached profile is used (refresh: false); it supplies the user id, email,
                // license features and permissions for every storage below.
                UserProfile userProfile =
                    await profileService.GetUserProfileAsync(refresh: false, cancellationToken);

                if (userProfile == null)
                {
                    throw new Exception("Can't get user profile!");
                }

                Email = userProfile.Email;
                FeatureAutopilot = userProfile.ExtraProperties.LicenseFeatures.FeatureAutopilot;
                FeatureSearchMessages = userProfile.ExtraProperties.LicenseFeatures.FeatureSearchMessages;

                // the instance id decides, together with the user id, whether a storage can be
                // scanned on this machine.
                Guid currentInstanceId = await GetCurrentInstanceId(cancellationToken);

                // track which view models are still present after the refresh,
                // so we can drop the rest in one go after the loop
                // (removing from Storages while iterating over it would throw)
                HashSet<StorageItemViewModel> updatedStorages = [];

                foreach (var storageDto in storageDtos)
                {
                    // view models are matched to dtos by Id, so an existing item is updated in
                    // place and stays the same object for the bindings.
                    StorageItemViewModel? storageViewModel = Storages.FirstOrDefault(s => s.Id == storageDto.Id);
                    // own storage means the storage's user id equals the profile's id.
                    bool isOwnStorage = storageDto.UserId == userProfile.Id;
                    bool isScannableStorage = storageDto.IsScannableStorage(userProfile.Id, currentInstanceId);

                    if (storageViewModel is null)
                    {
                        // new items get the publish/delete permissions from the profile; existing
                        // items get the same values in the else branch.
                        storageViewModel = CreateStorageItemViewModel(
                            storageDto,
                            isOwnStorage,
                            isScannableStorage,
                            userProfile.ExtraProperties.Permissions.StoragePublish,
                            userProfile.ExtraProperties.Permissions.StorageDelete);

                        Storages.Add(storageViewModel);
                    }
                    else
                    {
                        // every displayed field is copied from the dto, so a changed name, status
                        // or indexing schedule shows up without recreating the item.
                        storageViewModel.IsOwnStorage = isOwnStorage;
                        storageViewModel.IsScannableStorage = isScannableStorage;
                        storageViewModel.IsPublished = storageDto.IsPublic;
                        storageViewModel.Status = storageDto.Status;
                        storageViewModel.CanPublishStorage = userProfile.ExtraProperties.Permissions.StoragePublish;
                        storageViewModel.CanDeleteStorage = userProfile.ExtraProperties.Permissions.StorageDelete;
                        // name fallback: a non-empty CustomName wins; otherwise the root folder
                        // name, and with no root folder the unknown display text. E.g. CustomName
                        // "" and root folder "Docs" gives "Docs".
                        storageViewModel.Name =
                            string.IsNullOrEmpty(storageDto.CustomName)
                                ? storageDto.RootFolder?.Name ?? ApplicationConstants.UnknownDisplayText
                                : storageDto.CustomName;
                        storageViewModel.NamePrefix = storageDto.RootFolder?.NamePrefix ?? string.Empty;
                        storageViewModel.Title = storageDto.GetDisplayTitle() ?? ApplicationConstants.UnknownDisplayText;
                        storageViewModel.OwnerUser = !string.IsNullOrWhiteSpace(storageDto.OwnerUser)
                            ? storageDto.OwnerUser
                            : ApplicationConstants.UnknownDisplayText;
                        storageViewModel.SyncInstanceId = storageDto.SyncInstanceId;
                        storageViewModel.SyncInstanceIdDisplayText = storageViewModel.GetSyncInstanceIdDisplayText(storageDto.SyncInstanceId);
                        storageViewModel.FoldersIndexingIsEnable = storageDto.FoldersIndexingIsEnable;
                        storageViewModel.FoldersIndexingInterval = storageDto.FoldersIndexingInterval;
                        storageViewModel.FoldersIndexingScanStartTime = storageDto.FoldersIndexingScanStartTime;
                        storageViewModel.FoldersIndexingLastSuccessfulScanAt = storageDto.FoldersIndexingLastSuccessfulScanAt;
                        storageViewModel.MessagesIndexingIsEnable = storageDto.MessagesIndexingIsEnable;
                        storageViewModel.MessagesIndexingInterval = storageDto.MessagesIndexingInterval;
                        storageViewModel.MessagesIndexingScanStartTime = storageDto.MessagesIndexingScanStartTime;
                        storageViewModel.MessagesIndexingLastSuccessfulScanAt = storageDto.MessagesIndexingLastSuccessfulScanAt;
                        storageViewModel.FolderDepthToConsider = storageDto.FolderDepthToConsider;
                        // permissions and flags above feed the item's commands, so their
                        // can-execute state is re-evaluated after the update.
                        storageViewModel.RefreshCommandsCanExecute();
                    }

                    // new and updated items both go into the set, so only items without a matching
                    // dto remain for removal.
                    updatedStorages.Add(storageViewModel);
                }

                // ToList materialises the difference before removing, since Except is lazy over
                // Storages. E.g. Storages A, B, C and dtos for A, C, D: D was added in the loop
                // and B is removed here.
                IEnumerable<StorageItemViewModel> removedStorages =
                    Storages.Except(updatedStorages).ToList();

                foreach (var removedStorage in removedStorages)
                {
                    Storages.Remove(removedStorage);
                }

                // watchers are refreshed only after the collection matches the service, followed
                // by a request to every index manager to recheck storage actuality.
                await storageWatcherService.RefreshAsync(cancellationToken);

                foreach (var indexManager in indexManagers)
                {
                    indexManager.RequestCheckStoragesActuality();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // any other failure is logged and shown; the finally block still releases the
                // semaphore, also on the cancellation return above.
                logger.Error(ex);
                notificationService.Show(ex);
            }
            finally
            {
                refreshSemaphore.Release();
            }
        }

        /// <summary>
        /// builds an item view model from a dto and the flags, handing it the shared services it
        /// needs; each item gets its own logger from the service provider.
        /// </summary>
        private StorageItemViewModel CreateStorageItemViewModel(
            StorageDto storageDto,
            bool isOwnStorage,
            bool isScannableStorage,
            bool canPublishStorage,
            bool canDeleteStorage) => new(
                storageDto,
                isOwnStorage,
                isScannableStorage,
                canPublishStorage,
                canDeleteStorage,
                pageSwitcherService,
                fetchClient,
                serviceProvider.GetRequiredService<ILogger<StorageItemViewModel>>(),
                notificationService,
                storagesService,
                storageWatcherService,
                indexManagers,
                fileManagerService,
                scanningService,
                autoIndexingService,
                syncIdentityService);

        /// <summary>
        /// Deconfigure runs first, so the background loop and messenger registration stop before
        /// the credentials and scans are cleared.
        /// </summary>
        [RelayCommand]
        private async Task Logout()
        {
            logger.Info("Logout pressed");

            Deconfigure();

            await oAuthSettingsService.Clear();
            // the hub is stopped and restarted after the oauth settings were cleared.
            await fetchHub.StopManually(CancellationToken.None);
            await fetchHub.StartManually(CancellationToken.None);
            await scanningService.CancelScans();
            await accessTokenProvider.ClearAccessTokens();
            await autoIndexingService.DeleteJobs();

            pageSwitcherService.SwitchPage<LoginViewModel>();

            // profile-derived fields are reset after switching to the login page; the next Refresh
            // fills them again.
            Email = null;
            FeatureAutopilot = false;
            FeatureSearchMessages = false;
        }

        [RelayCommand]
        private async Task AddStorage(CancellationToken cancellationToken)
        {
            try
            {
                // the path comes from InputedFolderPath, set either by PickFolder or by typing in
                // the dialog.
                var folderPath = InputedFolderPath;

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    // the ArgumentNullException is caught by its own handler below, which shows it
                    // without logging it.
                    throw new ArgumentNullException(folderPath, "Folder was empty");
                }

                UserProfile userProfile =
                    await profileService.GetUserProfileAsync(refresh: false, cancellationToken)
                    ?? throw new Exception("User profile was null");

                // the new storage is tied to this machine's instance id, the same one Refresh uses
                // to decide scannability.
                Guid syncInstanceId = await GetCurrentInstanceId(cancellationToken);

                StorageDto createdStorage =
                    await fetchClient.CreateFileSystemStorage(
                        new CreateFileSystemStorageInput
                        {
                            ComputerName = machineNameLazy.Value,
                            Path = folderPath,
                            SyncInstanceId = syncInstanceId,
                        });

                // a storage created here belongs to the current user on this machine, so both
                // flags are set to true without consulting the server's values.
                StorageItemViewModel storageViewModel = CreateStorageItemViewModel(
                    createdStorage,
                    isOwnStorage: true,
                    isScannableStorage: true,
                    userProfile.ExtraProperties.Permissions.StoragePublish,
                    userProfile.ExtraProperties.Permissions.StorageDelete);

                // added directly so the user sees it at once, without waiting for a Refresh.
                Storages.Add(storageViewModel);

                logger.Info($"Added fs storage {storageViewModel}");

                await storagesService.AddCachedStorage(createdStorage, cancellationToken);

                // storagesService.AddCachedStorage only writes the storage into the local cache,
                // without updating the file system watchers - so do that explicitly here,
                // otherwise we'd only pick up changes on the next app start.
                await storageWatcherService.RefreshAsync(cancellationToken);

                // both scans use CancellationToken.None, so cancelling the command after the
                // storage exists doesn't stop its first indexing; messages are scanned before
                // folders.
                await scanningService.Scan(
                            new StorageScanKey(createdStorage.Id, ScanMode.Messages),
                            ScanType.Auto,
                            IndexingMode.Partial,
                            CancellationToken.None);

                await scanningService.Scan(
                            new StorageScanKey(createdStorage.Id, ScanMode.Folders),
                            ScanType.Auto,
                            IndexingMode.Partial,
                            CancellationToken.None);

                // the dialog is closed and the path cleared only on success; on any failure the
                // dialog stays open with the entered path.
                ClosePickFolderDialogCommand.Execute(null);
            }
            catch (ArgumentNullException ex)
            {
                notificationService.Show(ex);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                notificationService.Show(ex);
            }
        }

        /// <summary>
        /// fills InputedFolderPath from the platform folder picker; cancelling the picker only logs
        /// and leaves the current path.
        /// </summary>
        [RelayCommand]
        private async Task PickFolder()
        {
            try
            {
                var folders = await folderPicker.OpenFolderPickerAsync();

                if (folders == null || folders.Count == 0)
                {
                    logger.Info(
                        "No folder was selcted while picking folder!"
                    );
                    return;
                }
                
                // only the first selected folder is used; a folder without a local path raises the
                // error handled below.
                var localPath = folders[0].TryGetLocalPath();

                if (string.IsNullOrWhiteSpace(localPath))
                {
                    throw new ArgumentNullException("Folder local path was null");
                }

                InputedFolderPath = localPath;
            }
            catch (ArgumentException ex)
            {
                notificationService.Show(ex);
                return;
            }
        }

        [RelayCommand]
        private void Help()
        {
            BrowserHelper.OpenBrowser(
                "https://vendor.example/support/"
            );
        }

        [RelayCommand]
        private void OpenHub()
        {
            // opens the configured ManagerUrl from the server options in the browser.
            BrowserHelper.OpenBrowser(
                serverOptions.Value.ManagerUrl
            );
        }

        /// <summary>
        /// delivered through WeakReferenceMessenger only while the page is configured; removal here
        /// doesn't call the server, it only drops the item from the list.
        /// </summary>
        public void Receive(DeleteStorageMessage message)
        {
            try
            {
                Storages.Remove(message.StorageViewModel);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                notificationService.Show(ex);
            }
        }

        /// <summary>
        /// a StoragesSwitchModel carries its own refreshCache flag, any other switch refreshes from
        /// cache; either way the flag only takes effect when the page isn't configured yet.
        /// </summary>
        public override void OnPageSwitch(Model.ISwitchModel? switchModel)
        {
            if (switchModel is StoragesSwitchModel storageSwitchModel)
            {
                Configure(storageSwitchModel.RefreshStorages);
                return;
            }

            Configure(refreshCache: false);
        }

        /// <summary>
        /// first call registers with the messenger, queues a refresh on the UI thread and starts
        /// the background loop; later calls return at once until Deconfigure resets configured.
        /// </summary>
        private void Configure(bool refreshCache)
        {
            lock (configureLocker)
            {
                if (configured)
                {
                    return;
                }

                WeakReferenceMessenger.Default.RegisterAll(this);

                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // going through RefreshCommand rather than Refresh lets the command supply the
                    // cancellation token and track execution.
                    await RefreshCommand.ExecuteAsync(refreshCache);
                });

                // start the page's periodic update - safe to call repeatedly,
                // it's a no-op while a run is already active.
                EnsureBackgroundUpdate();

                configured = true;
            }
        }

        /// <summary>
        /// reverses Configure: cancels the loop and unregisters from the messenger, so
        /// DeleteStorageMessage is no longer received; calling it when not configured does nothing.
        /// </summary>
        private void Deconfigure()
        {
            lock (configureLocker)
            {
                if (!configured)
                {
                    return;
                }

                CancelBackgroundUpdate();

                WeakReferenceMessenger.Default.UnregisterAll(this);

                configured = false;
            }
        }

        /// <summary>
        /// runs on the thread pool via Task.Run; it only reads service data off the UI thread and
        /// touches Storages inside the dispatcher call, in line with the UI-thread rule on
        /// Storages.
        /// </summary>
        private async Task BackgroundUpdateStorages(
            CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    IReadOnlyCollection<StorageDto> storageDtos =
                        await storagesService.GetStorages(false, cancellationToken);

                    // with no storages nothing is fetched or updated, and the loop goes straight
                    // to the delay.
                    if (storageDtos != null && storageDtos.Count > 0)
                    {
                        Guid[] storageIds = storageDtos.Select(s => s.Id).ToArray();

                        IndexCountsPerStorage indexCounts =
                            await indexCountsService.GetIndexCounts(storageIds, cancellationToken);

                        // stays null if fetching the scanning state fails, and then the scanning
                        // flags below keep their previous values instead of being cleared.
                        HashSet<(Guid Id, ScanMode ScanMode)>? scanningByIdAndMode = null;

                        try
                        {
                            ISet<StorageScanKey> scanningStorages = await scanningService.GetScanningStorages();
                            // keyed by storage id and scan mode, so one storage can show folder
                            // and message scanning separately.
                            scanningByIdAndMode = scanningStorages.Select(k => (k.Id, k.ScanMode)).ToHashSet();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to update storage scanning state");
                        }

                        // update index counts and scanning state on the UI thread
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            foreach (var storage in Storages)
                            {
                                // a storage missing from the counts keeps its last count; a null
                                // dictionary skips the update for every storage.
                                if (indexCounts.FolderCountPerStorage?.TryGetValue(storage.Id, out int foldersCount) == true)
                                {
                                    storage.IndexedFoldersCount = foldersCount;
                                }

                                if (indexCounts.MessageCountPerStorage?.TryGetValue(storage.Id, out int messagesCount) == true)
                                {
                                    storage.IndexedMessagesCount = messagesCount;
                                }

                                if (scanningByIdAndMode != null)
                                {
                                    storage.IsScanningFolders = scanningByIdAndMode.Contains((storage.Id, ScanMode.Folders));
                                    storage.IsScanningMessages = scanningByIdAndMode.Contains((storage.Id, ScanMode.Messages));
                                }
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // errors, including a cancellation raised while awaiting, are only logged, so
                    // one failed run doesn't end the loop; cancellation then stops it at the delay
                    // or the loop check.
                    logger.Error(ex);
                }

                // update storages periodically
                try
                {
                    // a cancelled token makes the delay throw, which breaks out of the loop.
                    await Task.Delay(updateStoragesTimeout, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // start the page's periodic update - safe to call repeatedly,
        // while a run is already active this is a no-op.
        internal void EnsureBackgroundUpdate()
        {
            lock (configureLocker)
            {
                if (updateStoragesTask is null && updateStoragesToken is null)
                {
                    updateStoragesToken = new CancellationTokenSource();
                    updateStoragesTask = Task.Run(() => BackgroundUpdateStorages(updateStoragesToken.Token));
                }
            }
        }

        /// <summary>
        /// the old task isn't awaited; it ends once it observes cancellation, and clearing both
        /// fields lets the next EnsureBackgroundUpdate start a fresh loop.
        /// </summary>
        internal void CancelBackgroundUpdate()
        {
            lock (configureLocker)
            {
                if (updateStoragesTask != null && updateStoragesToken != null)
                {
                    updateStoragesToken.Cancel();
                    updateStoragesToken = null;
                    updateStoragesTask = null;
                }
            }
        }

        // the instance id doesn't change while the app is running,
        // so read it once instead of on every refresh.
        private async Task<Guid> GetCurrentInstanceId(CancellationToken cancellationToken)
        {
            // once cached, the service isn't queried again for the life of this view model.
            if (currentInstanceId is Guid cached)
            {
                return cached;
            }

            // the service call runs on the thread pool; the token only keeps it from starting if
            // already cancelled.
            var instanceId = await Task.Run(syncIdentityService.GetInstanceId, cancellationToken);
            currentInstanceId = instanceId;

            return currentInstanceId.Value;
        }

        [RelayCommand]
        private void FoldersSearch()
        {
            pageSwitcherService.SwitchPage<FolderSearchViewModel>();
        }

        [RelayCommand]
        private void MessagesSearch()
        {
            pageSwitcherService.SwitchPage<MessageSearchViewModel>();
        }

        [RelayCommand]
        public void OpenPickFolderDialog()
        {
            IsDialogOpened = true;
        }

        /// <summary>
        /// also used by AddStorage after success, which is why it clears the path as well as
        /// closing.
        /// </summary>
        [RelayCommand]
        public void ClosePickFolderDialog()
        {
            IsDialogOpened = false;
            InputedFolderPath = string.Empty;
        }

        /// <summary>
        /// the subscription is disposed first so no further refresh pushes arrive, then Deconfigure
        /// stops the loop and messenger registration.
        /// </summary>
        public void Dispose()
        {
            subscriptionRefreshStorages.Dispose();
            Deconfigure();
        }
    }
}
