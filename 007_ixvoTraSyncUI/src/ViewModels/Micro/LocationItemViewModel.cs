/*
 * Wraps one folder search result as a bindable list item. The constructor copies the folder into a
 * LocationItemModel and seeds AclItems from its stored ACL. FetchActualPermissions then asks the
 * file system or the cloud provider for the current permissions and merges them with that stored
 * ACL, marking each identity Unchanged, Added or Deleted. Each change to AclItems and to IsLoading
 * raises HasAclItems, ShowAclItems or ShowNoAclItems again, so the view can switch between the
 * list and the empty state. The other commands copy the path, open it, or go to an info page for
 * this item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.UI.Model.Acl;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.UI.ViewModels.Micro;

internal partial class LocationItemViewModel : ViewModelBase
{
    private readonly ILogger<LocationItemViewModel> logger;
    private readonly IFileManagerService fileManagerService;
    private readonly INotificationService notificationService;
    private readonly IPageSwitcherService pageSwitcherService;
    private readonly IStoragesService storagesService;
    private readonly ICloudStorageProviderContext cloudStorageProviderContext;
    private readonly IServiceScopeFactory serviceScopeFactory;

    [ObservableProperty]
    private string _displayPath;

    [ObservableProperty]
    private string _path;

    [ObservableProperty]
    private global::ixvoTra.Sync.UI.Model.LocationItemModel locationItemModel;

    /// <summary>
    /// Changing IsLoading raises both Show properties again because each depends on it. HasAclItems
    /// is raised from the collection handler instead.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowNoAclItems))]
    [NotifyPropertyChangedFor(nameof(ShowAclItems))]
    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage;

    [ObservableProperty]
    private string warningMessage;

    [ObservableProperty]
    private bool isAvailableToEveryone = false;

    public bool HasAclItems => AclItems.Count > 0;
    public bool ShowAclItems => !IsLoading && HasAclItems;
    public bool ShowNoAclItems => !HasAclItems && !IsLoading;


    public ObservableCollection<AclIdentityModel> AclItems { get; } = new();

    /// <summary>
    /// Leaves every service field unassigned and does not subscribe to AclItems, so collection
    /// changes raise no HasAclItems notifications here. Subclasses set sample properties directly.
    /// </summary>
    protected LocationItemViewModel()
    {
        
    }

    public LocationItemViewModel(ILogger<LocationItemViewModel> logger, IFileManagerService fileManagerService,
        IPageSwitcherService pageSwitcherService, INotificationService notificationService,  IStoragesService storagesService, 
        ICloudStorageProviderContext cloudStorageProviderContext, 
        IServiceScopeFactory serviceScopeFactory, FolderSearchResponseItem folder)
    {
        this.logger = logger;
        this.pageSwitcherService = pageSwitcherService;
        this.fileManagerService = fileManagerService;
        this.notificationService = notificationService;
        this.storagesService = storagesService;
        this.cloudStorageProviderContext = cloudStorageProviderContext;
        this.serviceScopeFactory = serviceScopeFactory;

        // A null stored ACL becomes an empty array, so FetchActualPermissions can build its set
        // without a null check.
        locationItemModel = new LocationItemModel
        {
            Path = folder.Path,
            StorageId = folder.StorageId,
            ItemId = folder.ItemId,
            WebUrl = folder.WebUrl,
            ScanTime = folder.ScanTime,
            Acl = folder.Acl ?? Array.Empty<string>(),
        };

        // Backing fields are written directly, so no change notifications fire during
        // construction. DisplayPath always keeps folder.Path, while Path uses WebUrl whenever
        // WebUrl is non-empty.
        _displayPath = folder.Path;
        _path = string.IsNullOrEmpty(folder.WebUrl) ? folder.Path : folder.WebUrl;
        // Subscribed before the seeding loop, so each Add below already raises the dependent
        // properties.
        AclItems.CollectionChanged += OnAclItemsChanged;

        foreach (var user in folder.Acl ?? Array.Empty<string>())
        {
            // Seeded items have no owner or storage type and start as Unchanged. A successful
            // fetch replaces all of them.
            AclItems.Add(new AclIdentityModel(null, null)
            {
                Id = user,
                Status = AclIdentityChangeStatus.Unchanged
            });
        }
    }

    [RelayCommand]
    private async Task FetchActualPermissions()
    {
        // The scope is created outside both try blocks and disposed in the outer finally, so it is
        // released on the early return and on an exception.
        var scope = serviceScopeFactory.CreateScope();
        try
        {
            var directoryAclResolver = scope.ServiceProvider.GetRequiredService<IDirectoryAclResolver>();
            var folderAcl = LocationItemModel.Acl;
            IsLoading = true;
            ErrorMessage = null;

            try
            {
                var storageId = LocationItemModel.StorageId;
                var storage = await storagesService.GetStorage(storageId);
                // With no storage found, AclItems stay as they are. The inner finally still clears
                // IsLoading.
                if (storage is null)
                {
                    return;
                }

                var storageDescriptor = new StorageDescriptor(
                    storageId: storageId,
                    storageType: storage.Type,
                    itemId: LocationItemModel.ItemId,
                    serviceEndpoint: storage.ServiceEndpoint);

                AclResult result;
                // File-system storages read the ACL locally from Path. Every other type goes
                // through the cloud provider with the storage's integration profile id.
                if (storage.Type == StorageType.FileSystem)
                {
                    result = directoryAclResolver.ReadAcl(Path);
                }
                else
                {
                    result = await cloudStorageProviderContext.GetUsersWithViewPermissionAsync(
                        storageDescriptor,
                        storage.IntegrationProfileId);
                }

                IsAvailableToEveryone = result.IsAvailableToEveryone;
                ErrorMessage = result.ErrorMessage;
                WarningMessage = result.WarningMessage;

                // Every rebuilt item gets this owner: the Windows SID for file-system storages,
                // the integration profile id otherwise.
                var ownerIdentityId = storage.Type == StorageType.FileSystem
                    ? storage.WindowsUserSid
                    : storage.IntegrationProfileId;

                // Both sets compare case-insensitively. Example: a stored ACL of {A, B} and result
                // identities of {a, C} give a as Unchanged, C as Added and B as Deleted.
                var folderAclSet = folderAcl.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var updatedItems = new List<AclIdentityModel>();
                var resultIdentityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var identity in result.Identities)
                {
                    resultIdentityIds.Add(identity.Id);

                    var isInFolderAcl = folderAclSet.Contains(identity.Id);

                    updatedItems.Add(new AclIdentityModel(ownerIdentityId, storage.Type)
                    {
                        Id = identity.Id,
                        Email = identity.Email,
                        Name = identity.Name,
                        Status = isInFolderAcl
                            ? AclIdentityChangeStatus.Unchanged
                            : AclIdentityChangeStatus.Added,
                        PermissionLevels = identity.PermissionLevels.ToHashSet(),
                    });
                }

                // Stored ids the result no longer reports stay in the list as Deleted entries that
                // carry only the id, so removals remain visible.
                updatedItems.AddRange(folderAclSet
                    .Except(resultIdentityIds, StringComparer.OrdinalIgnoreCase)
                    .Select(id => new AclIdentityModel(ownerIdentityId, storage.Type) { Id = id, Email = null, Status = AclIdentityChangeStatus.Deleted }));

                // Clear and each Add raise CollectionChanged, so the dependent properties are
                // raised once for the clear and once per item.
                ReplaceAclItems(updatedItems);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a notification and are not passed on to the
                // command.
                logger.Error(ex);
                notificationService.Show(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }
        finally
        {
            scope.Dispose();
        }
    }

    [RelayCommand]
    private void OpenLocationInfo()
    {
        // Passes this instance itself, so the info page shares its AclItems and model.
        pageSwitcherService.SwitchPage<LocationItemInfoViewModel>(new LocationItemInfoSwitchModel(this));
    }

    [RelayCommand]
    private void CopyPathToClipboard()
    {
        // Copies DisplayPath, the folder path, even when Path holds a web address.
        WindowsClipboard.SetText(DisplayPath);

        notificationService.Show(new Notification("Copied", "Path copied to Clipboard!", NotificationType.Success));
    }

    [RelayCommand]
    private void ExplorePath()
    {
        // Opens Path, which is the web address when one was given and the folder path otherwise.
        fileManagerService.Open(Path);
    }

    private void OnAclItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAclItems));
        OnPropertyChanged(nameof(ShowAclItems));
        OnPropertyChanged(nameof(ShowNoAclItems));
    }

    /// <summary>
    /// Refills the existing collection because AclItems is get-only and the change handler is
    /// attached to this instance.
    /// </summary>
    private void ReplaceAclItems(IEnumerable<AclIdentityModel> items)
    {
        AclItems.Clear();

        foreach (var item in items)
        {
            AclItems.Add(item);
        }
    }
}
