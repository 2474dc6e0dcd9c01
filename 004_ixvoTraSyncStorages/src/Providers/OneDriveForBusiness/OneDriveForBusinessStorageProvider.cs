/*
 * Adapts the shared SharePoint provider to OneDrive for Business, where a descriptor resolves to a
 * single drive and no sites are listed. Site enumeration is empty, and the drive list holds only
 * the drive that GetDrive returns. Full and display paths are built relative to that drive. Items
 * whose type is Site are reported as read-only.
 */
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.HttpClients;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace ixvoTra.Sync.Storages.Providers.OneDriveForBusiness
{
    public class OneDriveForBusinessStorageProvider : SharePointStorageProviderBase
    {
        public OneDriveForBusinessStorageProvider(ISharePointClient sharePointClient, IGraphSharedClient graphClient, ILogger<OneDriveForBusinessStorageProvider> logger) : base(sharePointClient, graphClient, logger)
        {
        }

        #region SharePointStorageProviderBase
        public override async IAsyncEnumerable<StorageItemEntry> EnumerateSites(StorageDescriptor descriptor, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The sequence is always empty, but cancellation is still checked when enumeration
            // starts.
            cancellationToken.ThrowIfCancellationRequested();
            await Task.CompletedTask;
            yield break;
        }

        protected override async Task<List<SharePointDriveItem>> GetDrives(StorageDescriptor descriptor)
        {
            // The capacity is one because exactly one drive is returned here.
            List<SharePointDriveItem> items = new(1);
            items.Add(await GetDrive(descriptor));
            return items;
        }

        public override async Task<string?> GetPathAsync(StorageDescriptor descriptor)
        {
            // Returns null when the item is not found, before the drive is fetched.
            SharePointItem? item = await GetItem(descriptor);

            if (item == null)
                return null;

            SharePointDriveItem rootItem = await GetDrive(descriptor);

            // The drive name comes first, followed by the path that GetCurrentPath derives from
            // the drive and item web URLs.
            return PathHelper.CombineCloud(rootItem.Name, GetCurrentPath(rootItem.WebUrl, item.WebUrl));
        }

        protected override string GetDisplayPath(string baseUrl, string itemWebUrl, string driveWebUrl, string driveName)
        {
            // driveName is ignored, so display paths contain no drive-name prefix.
            return GetDriveRelativePath(baseUrl, itemWebUrl, driveWebUrl);
        }

        protected override bool IsItemReadOnly(ixvoTra.Sync.Storages.Providers.SharePoint.SharePointItemId id)
        {
            // OneDrive Sites group is not supported file sharing location. You can only do content sharing.
            // https://learn.microsoft.com/en-us/sharepoint/dev/sp-add-ins/move-from-acs-to-other-authentication-methods#anonymous-azure-ad-sharing-link-permissions
            return id.Type == SharePointTypeItem.Site;
        }
        #endregion
    }
}
