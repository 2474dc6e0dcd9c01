/*
 * Backs one storage entry in the UI. The constructor copies a StorageDto, together with permission
 * flags from the caller, into observable properties. Generated relay commands then use those
 * properties to delete, open, publish or unpublish, scan and save indexing settings through the
 * injected services. Delete and publish are enabled only for the user's own storage with the
 * matching permission. Scanning and saving settings are enabled only when IsScannableStorage is
 * true. Failures are logged or shown as notifications and are not rethrown, so the UI keeps
 * running after a failed server call.
 */
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Helpers;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Messages;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Microsoft.Extensions.Logging;
using Refit;

namespace ixvoTra.Sync.UI.ViewModels.Micro;

public partial class StorageItemViewModel : ViewModelBase
{
    public Guid Id { get; }
    [ObservableProperty]
    public partial IndexingMode IndexingMode { get; set; } = IndexingMode.Partial;
    /// <summary>
    /// Label and value pairs for a mode picker. The list is fixed and holds the same two entries
    /// for every storage.
    /// </summary>
    public IReadOnlyList<IndexingModeOption> IndexingModeOptions { get; } =
    [
        new IndexingModeOption("Partial scan", IndexingMode.Partial),
        new IndexingModeOption("Full scan", IndexingMode.Full)
    ];
    [ObservableProperty] public partial string Name { get; set; }
    [ObservableProperty] public partial string NamePrefix { get; set; }
    [ObservableProperty] public partial bool IsPublished { get; set; }
    [ObservableProperty] public partial StorageStatus Status { get; set; }
    [ObservableProperty] public partial bool IsBroken { get; set; }
    [ObservableProperty] public partial string Title { get; set; }
    [ObservableProperty] public partial int IndexedFoldersCount { get; set; }
    [ObservableProperty] public partial int IndexedMessagesCount { get; set; }
    [ObservableProperty] public partial bool IsScanningFolders { get; set; }
    [ObservableProperty] public partial bool IsScanningMessages { get; set; }
    public StorageType StorageType { get; protected set; }
    [ObservableProperty] public partial bool IsOwnStorage { get; set; }

    /// <summary>
    /// Changing this flag raises CanExecuteChanged for the two scan commands and SaveSettings,
    /// because all three use SwitchStorageScanCanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SwitchFoldersStorageScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(SwitchMessagesStorageScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    public partial bool IsScannableStorage { get; set; }

    [ObservableProperty] public partial string RootFolderPath { get; set; }
    [ObservableProperty] public partial string OwnerUser { get; set; }
    [ObservableProperty] public partial string WebUrl { get; set; }

    // Indexing settings
    [ObservableProperty] public partial bool FoldersIndexingIsEnable { get; set; }
    [ObservableProperty] public partial TimeSpan FoldersIndexingInterval { get; set; }
    [ObservableProperty] public partial TimeOnly FoldersIndexingScanStartTime { get; set; }
    /// <summary>
    /// Plain property, not observable. It is only copied from the DTO and sent back unchanged in
    /// SaveSettings.
    /// </summary>
    public DateTime? FoldersIndexingLastSuccessfulScanAt { get; set; }
    [ObservableProperty] public partial bool MessagesIndexingIsEnable { get; set; }
    [ObservableProperty] public partial TimeSpan MessagesIndexingInterval { get; set; }
    [ObservableProperty] public partial TimeOnly MessagesIndexingScanStartTime { get; set; }
    public DateTime? MessagesIndexingLastSuccessfulScanAt { get; set; }

    [ObservableProperty] public partial bool CanDeleteStorage { get; set; }
    [ObservableProperty] public partial bool CanPublishStorage { get; set; }
    [ObservableProperty] public partial int FolderDepthToConsider { get; set; }
    public Guid? SyncInstanceId { get; set; }
    [ObservableProperty] public partial string SyncInstanceIdDisplayText { get; set; }

    private readonly IPageSwitcherService pageSwitcherService;
    private readonly IFetchClient fetchClient;
    private readonly ILogger<StorageItemViewModel> logger;
    private readonly INotificationService notificationService;
    private readonly IStoragesService storagesService;
    private readonly IStorageWatcherService storageWatcherService;
    private readonly IEnumerable<IIndexManager> indexManagers;
    private readonly IFileManagerService fileManagerService;
    private readonly IScanningService scanningService;
    private readonly IAutoIndexingService autoIndexingService;
    private readonly ISyncIdentityService syncIdentityService;
    /// <summary>
    /// Raw custom name from the DTO, which may be blank. SaveSettings sends this value instead of
    /// Name, because Name may hold a fallback such as the root folder name, and sending it would
    /// store that fallback as the custom name.
    /// </summary>
    private readonly string customName;

    /// <summary>
    /// Creates an instance with no services and no storage data. Any command or method that calls a
    /// service needs the full constructor.
    /// </summary>
    public StorageItemViewModel() { }

    public StorageItemViewModel(
        StorageDto storageDto,
        bool isOwnStorage,
        bool isScannableStorage,
        bool canPublishStorage,
        bool canDeleteStorage,
        IPageSwitcherService pageSwitcherService,
        IFetchClient fetchClient,
        ILogger<StorageItemViewModel> logger,
        INotificationService notificationService,
        IStoragesService storagesService,
        IStorageWatcherService storageWatcherService,
        IEnumerable<IIndexManager> indexManagers,
        IFileManagerService fileManagerService,
        IScanningService scanningService,
        IAutoIndexingService autoIndexingService,
        ISyncIdentityService syncIdentityService)
    {
        this.pageSwitcherService = pageSwitcherService;
        this.fetchClient = fetchClient;
        this.logger = logger;
        this.notificationService = notificationService;
        this.storagesService = storagesService;
        this.storageWatcherService = storageWatcherService;
        this.indexManagers = indexManagers;
        this.fileManagerService = fileManagerService;
        this.scanningService = scanningService;
        this.autoIndexingService = autoIndexingService;
        // These permission flags feed the delete and publish CanExecute checks. Changing them
        // later does not raise CanExecuteChanged by itself; call RefreshCommandsCanExecute
        // afterwards.
        this.IsOwnStorage = isOwnStorage;
        this.IsScannableStorage = isScannableStorage;
        this.CanPublishStorage = canPublishStorage;
        this.CanDeleteStorage = canDeleteStorage;
        // This must be assigned before GetSyncInstanceIdDisplayText runs further down, because
        // that method calls syncIdentityService.
        this.syncIdentityService = syncIdentityService;
        this.Id = storageDto.Id;
        this.customName = storageDto.CustomName;
        // Name is chosen in order: a non-whitespace CustomName, then the root folder's name, then
        // the unknown text. For example, with CustomName "  " and a root folder named "Projects",
        // Name becomes "Projects".
        this.Name = !string.IsNullOrWhiteSpace(storageDto.CustomName) ? storageDto.CustomName : storageDto.RootFolder?.Name ?? ApplicationConstants.UnknownDisplayText;
        NamePrefix = storageDto.RootFolder?.NamePrefix ?? string.Empty;
        RootFolderPath = storageDto.GetRootFolderPath() ?? ApplicationConstants.UnknownDisplayText;
        Title = storageDto.GetDisplayTitle() ?? ApplicationConstants.UnknownDisplayText;
        IsPublished = storageDto.IsPublic;
        Status = storageDto.Status;
        StorageType = storageDto.Type;
        OwnerUser = !string.IsNullOrWhiteSpace(storageDto.OwnerUser) ? storageDto.OwnerUser : ApplicationConstants.UnknownDisplayText;
        WebUrl = storageDto.RootFolder?.WebUrl ?? string.Empty;
        SyncInstanceId = storageDto.SyncInstanceId;
        SyncInstanceIdDisplayText = GetSyncInstanceIdDisplayText(storageDto.SyncInstanceId);
        FoldersIndexingIsEnable = storageDto.FoldersIndexingIsEnable;
        FoldersIndexingInterval = storageDto.FoldersIndexingInterval;
        FoldersIndexingScanStartTime = storageDto.FoldersIndexingScanStartTime;
        FoldersIndexingLastSuccessfulScanAt = storageDto.FoldersIndexingLastSuccessfulScanAt;
        MessagesIndexingIsEnable = storageDto.MessagesIndexingIsEnable;
        MessagesIndexingInterval = storageDto.MessagesIndexingInterval;
        MessagesIndexingScanStartTime = storageDto.MessagesIndexingScanStartTime;
        MessagesIndexingLastSuccessfulScanAt = storageDto.MessagesIndexingLastSuccessfulScanAt;
        FolderDepthToConsider = storageDto.FolderDepthToConsider;
    }

    /// <summary>
    /// Returns null when the storage's sync instance equals this app's instance, so nothing is
    /// displayed for local storages. Otherwise it returns the short form of the storage's id.
    /// Because the ids are compared with ==, a null storage id equals the app's id only if
    /// GetInstanceId also yields null.
    /// </summary>
    public string GetSyncInstanceIdDisplayText(Guid? storageSyncInstanceId)
    {
        if (syncIdentityService.GetInstanceId() == storageSyncInstanceId)
        {
            return null;
        }

        return SyncIdentityHelper.GetShortInstanceIdAsString(storageSyncInstanceId);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteDeleteStorage))]
    private async Task DeleteStorage()
    {
        try
        {
            // Refit call that returns the response instead of throwing on a non-success status.
            // Such failures are handled by the branch below rather than by the catch.
            IApiResponse deleteStorageResult = await fetchClient.DeleteStorage(Id);

            if (deleteStorageResult.IsSuccessStatusCode)
            {
                logger.Info($"Deleted storage {this}");

                // Listeners are told first so they can drop this item. The local cache, the
                // watchers and the index managers are then brought in line with the server, and
                // only after that does the page switch back to the list.
                WeakReferenceMessenger.Default.Send(new DeleteStorageMessage(this));
                await storagesService.RemoveCachedStorage(Id);
                await storageWatcherService.RefreshAsync();

                foreach (IIndexManager indexManager in indexManagers)
                {
                    // Each index manager is asked to re-check which storages still exist, so none
                    // keeps indexing the deleted one.
                    indexManager.RequestCheckStoragesActuality();
                }
                
                pageSwitcherService.SwitchPage<StoragesViewModel>();

                return;
            }

            // Reached only when the server answered with a non-success status. The error text is
            // shown to the user and also logged.
            notificationService.Show(new Notification("Can't delete storage", deleteStorageResult.Error.ToString(), NotificationType.Error));

            logger.Error(deleteStorageResult.Error, $"Can't delete storage {this}");
        }
        catch (Exception e)
        {
            logger.Error(e);
            notificationService.Show(e);
        }
    }

    private bool CanExecuteDeleteStorage()
    {
        return CanDeleteStorage && IsOwnStorage;
    }

    [RelayCommand]
    private async Task OpenStorage()
    {
        try
        {
            logger.Info($"Open storage {this} requested");

            // FileSystem storages open their local folder; every other type opens its web URL.
            if (StorageType == StorageType.FileSystem)
            {
                await OpenFileSystemStorage();
            }
            else
            {
                await OpenCloudStorage();
            }
        }
        catch (Exception e)
        {
            logger.Error(e);
            notificationService.Show(e);
        }
    }

    private async Task OpenFileSystemStorage()
    {
        // Sets IsBroken when the folder is missing. Nothing in this view model clears it again, so
        // it stays true until the property is set elsewhere.
        if (!Directory.Exists(RootFolderPath))
        {
            IsBroken = true;
            notificationService.Show(new Notification("Location doesn't exist", Name, NotificationType.Error));
            return;
        }

        await fileManagerService.Open(RootFolderPath);
    }

    private async Task OpenCloudStorage()
    {
        if (string.IsNullOrEmpty(WebUrl))
        {
            notificationService.Show(new Notification("Couldn't open location", Name, NotificationType.Error));
            return;
        }

        await fileManagerService.Open(WebUrl);
    }

    [RelayCommand(CanExecute = nameof(SwitchPublishStorageCanExecute))]
    private async Task SwitchPublishStorage()
    {
        try
        {
            // The flag flips only after the awaited call completes without throwing. If the call
            // throws, the catch leaves IsPublished unchanged.
            if (IsPublished)
            {
                await fetchClient.UnpublishStorage(Id);

                IsPublished = false;
            }
            else
            {
                await fetchClient.PublishStorage(Id);

                IsPublished = true;
            }
        }
        catch (Exception e)
        {
            logger.Error(e);
            notificationService.Show(e);
        }
    }

    private bool SwitchPublishStorageCanExecute()
    {
        return CanPublishStorage && IsOwnStorage;
    }

    [RelayCommand]
    private void GoToStorageView()
    {
        // Passes this instance to the detail page, so both views share the same object.
        pageSwitcherService.SwitchPage<StorageViewModel>(new StorageSwitchModel(this));
    }

    [RelayCommand(CanExecute = nameof(SwitchStorageScanCanExecute))]
    private async Task SwitchFoldersStorageScan(IndexingMode selectedIndexingMode)
    {
        // The view model only reads IsScanningFolders and never sets it. The flag decides whether
        // this command cancels the running scan or starts a manual one.
        if (IsScanningFolders)
        {
            await scanningService.CancelScan(new StorageScanKey(Id, ScanMode.Folders));
        }
        else
        {
            // Started with CancellationToken.None, so the only way this view model stops the scan
            // is CancelScan with the same Id and ScanMode key.
            await scanningService.Scan(new StorageScanKey(Id, ScanMode.Folders), ScanType.Manual, selectedIndexingMode, CancellationToken.None);
        }
    }

    [RelayCommand(CanExecute = nameof(SwitchStorageScanCanExecute))]
    private async Task SwitchMessagesStorageScan(IndexingMode selectedIndexingMode)
    {
        // Same toggle as the folders command, but keyed by ScanMode.Messages, so message scans are
        // started and cancelled separately from folder scans.
        if (IsScanningMessages)
        {
            await scanningService.CancelScan(new StorageScanKey(Id, ScanMode.Messages));
        }
        else
        {
            await scanningService.Scan(new StorageScanKey(Id, ScanMode.Messages), ScanType.Manual, selectedIndexingMode, CancellationToken.None);
        }
    }

    [RelayCommand(CanExecute = nameof(SwitchStorageScanCanExecute))]
    private async Task SaveSettings()
    {
        try
        {
            // Nothing is sent to the server if an enabled indexing mode has a zero interval. The
            // validator has already shown the error.
            if (!ValidateIndexingIntervals())
            {
                return;
            }

            // Besides the settings, the DTO carries the original custom name, the sync instance id
            // and the last successful scan times, so the update resends the values it does not
            // edit.
            UpdateStorageDto updateStorageDto = new UpdateStorageDto
            {
                StorageId = this.Id,
                CustomName = customName,
                SyncInstanceId = this.SyncInstanceId,
                FolderDepthToConsider = this.FolderDepthToConsider,
                FoldersIndexingIsEnable = this.FoldersIndexingIsEnable,
                FoldersIndexingInterval = this.FoldersIndexingInterval,
                FoldersIndexingScanStartTime = this.FoldersIndexingScanStartTime,
                FoldersIndexingLastSuccessfulScanAt = this.FoldersIndexingLastSuccessfulScanAt,
                MessagesIndexingIsEnable = this.MessagesIndexingIsEnable,
                MessagesIndexingInterval = this.MessagesIndexingInterval,
                MessagesIndexingScanStartTime = this.MessagesIndexingScanStartTime,
                MessagesIndexingLastSuccessfulScanAt = this.MessagesIndexingLastSuccessfulScanAt,
            };

            ResultDto<StorageDto> updateStorageResult = await fetchClient.UpdateStorage(updateStorageDto);
            if (!updateStorageResult.IsSuccess)
            {
                notificationService.Show(new Notification(
                    "Can't save indexing settings",
                    string.Join(Environment.NewLine, updateStorageResult.Errors),
                    NotificationType.Error));

                return;
            }

            StorageDto storage = updateStorageResult.Value;
            // A response can report success and still carry no storage. Scheduling and caching
            // below need the returned storage, so that case stops here.
            if (storage == null)
            {
                notificationService.Show(new Notification(
                    "Can't save indexing settings",
                    "The server didn't return the updated storage",
                    NotificationType.Error));

                return;
            }

            // Scheduling uses the server's returned storage rather than local fields, so the job
            // follows the saved state. Removing the cached entry before adding the new one
            // replaces it instead of keeping both.
            await autoIndexingService.ScheduleJob(storage);
            await storagesService.RemoveCachedStorage(Id);
            await storagesService.AddCachedStorage(storage);

            notificationService.Show(new Notification(
                "Indexing settings",
                "The settings are saved",
                NotificationType.Success));
        }
        catch (ApiException e)
        {
            notificationService.Show(new Notification(
                "Can't save indexing settings",
                e.ToString(),
                NotificationType.Error));
        }
        catch (Exception e)
        {
            notificationService.Show(e);
        }
    }

    private bool SwitchStorageScanCanExecute()
    {
        return IsScannableStorage;
    }

    /// <summary>
    /// Call this after changing CanDeleteStorage, CanPublishStorage or IsOwnStorage, since those
    /// properties do not notify the delete and publish commands themselves.
    /// </summary>
    public void RefreshCommandsCanExecute()
    {
        DeleteStorageCommand.NotifyCanExecuteChanged();
        SwitchPublishStorageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Used in log lines. Name "Docs" produces "Docs" in quotes followed by the Id in parentheses.
    /// </summary>
    public override string ToString()
    {
        return $"\"{Name}\" ({Id})";
    }

    /// <summary>
    /// Only enabled modes are checked, and only for an interval of exactly zero ticks. For example,
    /// folders enabled with 00:00:00 and messages disabled with 00:00:00 gives one error and
    /// returns false. All errors are collected first and shown together in one notification.
    /// </summary>
    private bool ValidateIndexingIntervals()
    {
        List<string> errors = new();

        if (FoldersIndexingIsEnable)
        {
            if (FoldersIndexingInterval.Ticks == 0)
            {
                errors.Add("Folders indexing interval cannot be zero");
            }
        }

        if (MessagesIndexingIsEnable)
        {
            if (MessagesIndexingInterval.Ticks == 0)
            {
                errors.Add("Messages indexing interval cannot be zero");
            }
        }

        if (errors.Count == 0)
        {
            return true;
        }

        notificationService.Show(new Notification(
            "Automatic indexing",
            string.Join(Environment.NewLine, errors),
            NotificationType.Error));

        return false;
    }
}
