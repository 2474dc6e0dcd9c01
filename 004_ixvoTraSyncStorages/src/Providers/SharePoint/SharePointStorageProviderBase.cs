using System.Net;
using System.Runtime.CompilerServices;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Graph;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.HttpClients;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.SharePoint.Permissions;
using Microsoft.Extensions.Logging;
using Refit;

namespace ixvoTra.Sync.Storages.Providers.SharePoint;

/// <summary>
/// Shared logic of the document-library providers. Item ids travel as base64-encoded
/// SharePointItemId values: a site, a drive root ("root" with its drive id) or an item of a drive.
/// Forbidden and NotFound responses are treated as "nothing there": the method returns null or
/// empty instead of throwing.
/// </summary>
public abstract class SharePointStorageProviderBase : ISharePointStorageProvider
{
    /// <summary>
    /// Site group members are read through the SharePoint REST API, which answers in this form.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VerboseJsonHeaders = new Dictionary<string, string>
    {
        ["Accept"] = "application/json;odata=verbose"
    };

    /// <summary>
    /// Claims that stand for every user of the tenant: "Everyone" and "Everyone except external
    /// users".
    /// </summary>
    private static readonly string[] EveryoneClaims = ["c:0(.s|true", "spo-grid-all-users"];

    /// <summary>
    /// Suffix of the claim of a group's owners, as opposed to its members.
    /// </summary>
    private const string GroupOwnersSuffix = "_o";

    private const string GraphUserType = "#microsoft.graph.user";

    private readonly ISharePointClient _sharePointClient;
    private readonly IGraphSharedClient _graphClient;
    private readonly ILogger _logger;

    protected SharePointStorageProviderBase(ISharePointClient sharePointClient, IGraphSharedClient graphClient, ILogger logger)
    {
        _sharePointClient = sharePointClient;
        _graphClient = graphClient;
        _logger = logger;
    }

    /// <summary>
    /// Lists every site the token can see, following next links. Sites are read-only entries.
    /// </summary>
    public virtual async IAsyncEnumerable<StorageItemEntry> EnumerateSites(StorageDescriptor storageDescriptor, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var site in EnumeratePages(
                           () => _sharePointClient.GetSites(storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint),
                           storageDescriptor, cancellationToken))
        {
            var id = new SharePointItemId(site.Id, site.Id, GetSiteLocalPath(site.WebUrl), null, null, SharePointTypeItem.Site);

            yield return new StorageItemEntry(id.ToString(), GetSiteName(site), true, site.CreatedDateTime?.Ticks ?? default)
            {
                WebUrl = site.WebUrl ?? string.Empty,
                IsReadOnly = true
            };
        }
    }

    /// <summary>
    /// Returns the site, drive root or drive item the descriptor names; a null item id names the
    /// tenant's root site. Returns null on Forbidden or NotFound.
    /// </summary>
    public async Task<SharePointItem?> GetItem(StorageDescriptor storageDescriptor)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        try
        {
            if (id.Type == SharePointTypeItem.Site)
            {
                return await _sharePointClient.GetSite(id.Domain, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
            }

            if (string.IsNullOrEmpty(id.DriveId))
            {
                return await _sharePointClient.GetItemFromSiteDrive(id.Domain, id.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
            }

            return id.IsRootFolder
                ? await _sharePointClient.GetRootItemFromDrive(id.DriveId, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
                : await _sharePointClient.GetItemFromDriveById(id.DriveId, id.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            _logger.Warning($"Item not found. StatusCode: \"{e.StatusCode}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
        }

        return null;
    }

    /// <summary>
    /// Walks a site's drives, or a drive or folder, breadth-first. The starting item itself is not
    /// returned; the drives of a site are. Folders for which canEnumerateChildren returns false are
    /// returned but not walked. A folder that answers Forbidden or NotFound is skipped.
    /// </summary>
    public async IAsyncEnumerable<StorageItemEntry> EnumerateDriveItems(StorageDescriptor storageDescriptor, string baseUrl, IReadOnlyList<string> paths,
        [EnumeratorCancellation] CancellationToken cancellationToken = default, Func<StorageItemEntry, bool>? canEnumerateChildren = null)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        var folders = new Queue<(SharePointItemId Id, SharePointDriveItem Drive)>();

        if (id.Type == SharePointTypeItem.Site)
        {
            foreach (var drive in await GetDrives(storageDescriptor))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var driveRootId = new SharePointItemId(SharePointItemId.RootValue, id.Domain, id.SiteLocalPath, null, drive.Id, SharePointTypeItem.Folder);
                var entry = MapDrive(drive, driveRootId, storageDescriptor.ItemId, baseUrl);

                var walk = canEnumerateChildren?.Invoke(entry) ?? true;
                yield return entry;

                if (walk)
                {
                    folders.Enqueue((driveRootId, drive));
                }
            }
        }
        else
        {
            folders.Enqueue((id, await GetDrive(storageDescriptor)));
        }

        while (folders.TryDequeue(out var folder))
        {
            cancellationToken.ThrowIfCancellationRequested();

            await foreach (var entry in EnumerateChildren(storageDescriptor, folder.Id, folder.Drive, baseUrl, cancellationToken))
            {
                // The callback sees every entry before it is returned, so the caller can prepare
                // it; its answer counts for folders only.
                var walk = canEnumerateChildren?.Invoke(entry) ?? true;
                yield return entry;

                if (entry.IsDirectory && walk)
                {
                    folders.Enqueue((SharePointItemId.FromString(entry.ItemId), folder.Drive));
                }
            }
        }
    }

    /// <summary>
    /// The path is resolved from the item that the descriptor names, using its web URL as base.
    /// </summary>
    public async Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path, bool createIfNotExists = false, CancellationToken cancellationToken = default)
    {
        var item = await GetItem(storageDescriptor);
        if (item == null)
        {
            return [];
        }

        return await FindPathSegments(storageDescriptor, path, item.WebUrl ?? string.Empty, createIfNotExists, cancellationToken);
    }

    /// <summary>
    /// Walks the path one segment at a time and returns one entry per segment. From a site, the
    /// first segment names the drive; the others are child folders, matched by name ignoring case.
    /// A missing folder is created when createIfNotExists is true; otherwise, or when a drive is
    /// missing, the result is empty.
    /// </summary>
    public async Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path, string baseUrl, bool createIfNotExists, CancellationToken cancellationToken = default)
    {
        var segments = PathHelper.GetPathSegments(path).Where(segment => !string.IsNullOrWhiteSpace(segment)).ToList();
        List<StorageItemEntry> pathSegmentsEntries = [];

        var currentId = SharePointItemId.FromString(storageDescriptor.ItemId);
        SharePointDriveItem? drive;

        try
        {
            if (currentId.Type == SharePointTypeItem.Site)
            {
                if (segments.Count == 0)
                {
                    return [];
                }

                drive = (await GetDrives(storageDescriptor)).FirstOrDefault(x => string.Equals(x.Name, segments[0], StringComparison.OrdinalIgnoreCase));
                if (drive == null)
                {
                    return [];
                }

                currentId = new SharePointItemId(SharePointItemId.RootValue, currentId.Domain, currentId.SiteLocalPath, null, drive.Id, SharePointTypeItem.Folder);
                pathSegmentsEntries.Add(MapDrive(drive, currentId, storageDescriptor.ItemId, baseUrl));
                segments.RemoveAt(0);
            }
            else
            {
                drive = await GetDrive(storageDescriptor);
            }

            foreach (var folderName in segments)
            {
                cancellationToken.ThrowIfCancellationRequested();

                StorageItemEntry? searchedFolderEntry = null;
                await foreach (var entry in EnumerateChildren(storageDescriptor, currentId, drive, baseUrl, cancellationToken))
                {
                    if (entry.IsDirectory && entry.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                    {
                        searchedFolderEntry = entry;
                        break;
                    }
                }

                if (searchedFolderEntry == null)
                {
                    if (!createIfNotExists)
                    {
                        return [];
                    }

                    var created = await _sharePointClient.CreateItemInDrive(drive.Id, currentId.Id, new CreateFolderSharePointRequest(folderName),
                        storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
                    searchedFolderEntry = MapItem(created, currentId, drive, baseUrl);
                }

                pathSegmentsEntries.Add(searchedFolderEntry);
                currentId = SharePointItemId.FromString(searchedFolderEntry.ItemId);
            }
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            _logger.Warning($"Failed to find path \"{path}\". StatusCode: \"{e.StatusCode}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            return [];
        }

        return pathSegmentsEntries;
    }

    /// <summary>
    /// Downloads a file and buffers it in memory. Returns null on Forbidden or NotFound.
    /// </summary>
    public async Task<Stream?> DownloadMessageContent(StorageDescriptor storageDescriptor, CancellationToken cancellationToken = default)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        try
        {
            await using var contentStream = string.IsNullOrEmpty(id.DriveId)
                ? await _sharePointClient.DownloadContentFromSite(id.Domain, id.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
                : await _sharePointClient.DownloadContentFromDrive(id.DriveId, id.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);

            var memoryStream = new MemoryStream();
            await contentStream.CopyToAsync(memoryStream, cancellationToken);
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception e)
        {
            _logger.Error(e, $"Failed to download file. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return null;
    }

    /// <summary>
    /// The item's short-lived download URL, or its web URL when the reply holds none; null when the
    /// item is forbidden or not found.
    /// </summary>
    public async Task<string?> GetMessageDownloadUrl(StorageDescriptor storageDescriptor)
    {
        var item = await GetItem(storageDescriptor);
        return item?.DownloadUrl ?? item?.WebUrl;
    }

    /// <summary>
    /// Uploads a file into the folder the descriptor names. The body is buffered first so that it
    /// starts at position zero whatever the source stream supports.
    /// </summary>
    public async Task<StorageItemEntry?> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream, string name, CancellationToken cancellationToken)
    {
        try
        {
            var id = SharePointItemId.FromString(storageDescriptor.ItemId);

            await using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream, cancellationToken);
            memoryStream.Seek(0, SeekOrigin.Begin);
            var streamContent = new StreamContent(memoryStream);

            var item = string.IsNullOrEmpty(id.DriveId)
                ? await _sharePointClient.UploadFileToSiteDrive(id.Domain, id.Id, name, streamContent, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
                : await _sharePointClient.UploadFileToDrive(id.DriveId, id.Id, name, streamContent, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);

            var itemId = new SharePointItemId(item.Id, id.Domain, id.SiteLocalPath, item.ListItem?.Id, id.DriveId, SharePointTypeItem.File);
            return new StorageItemEntry(itemId.ToString(), item.Name ?? name, false, item.CreatedDateTime?.Ticks ?? default)
            {
                WebUrl = item.WebUrl ?? string.Empty,
                ParentItemId = storageDescriptor.ItemId
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            _logger.Warning($"Failed to upload file \"{name}\". StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }
    }

    /// <summary>
    /// A readable path "site\drive\folders" for the item; a site gives its name alone. Returns null
    /// when the item is forbidden or not found.
    /// </summary>
    public virtual async Task<string?> GetPathAsync(StorageDescriptor storageDescriptor)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        try
        {
            var site = await _sharePointClient.GetSite(id.Domain, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
            if (id.Type == SharePointTypeItem.Site)
            {
                return GetSiteName(site);
            }

            var item = await GetItem(storageDescriptor);
            if (item == null)
            {
                return null;
            }

            var drive = await GetDrive(storageDescriptor);
            return PathHelper.CombineCloud(GetSiteName(site), drive.Name ?? string.Empty, GetCurrentPath(drive.WebUrl ?? string.Empty, item.WebUrl ?? string.Empty));
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception)
        {
            _logger.Warning($"Failed to get path. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return null;
    }

    public Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default)
    {
        return GetUsersWithViewPermissionAsync(new SharePointAclCache(), storageDescriptor, integrationProfileId, cancellationToken);
    }

    /// <summary>
    /// Reads the item's permissions (a site's are those of its default drive root) and lists who
    /// can view it: users directly, Microsoft 365 and security groups through their members, site
    /// groups through theirs, and everyone when an everyone claim is granted. Group lookups are
    /// kept in the cache. The integration profile id is always added, also on errors.
    /// </summary>
    public async Task<AclResult> GetUsersWithViewPermissionAsync(SharePointAclCache cache, StorageDescriptor storageDescriptor, string integrationProfileId, CancellationToken cancellationToken = default)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        var itemId = id.Type == SharePointTypeItem.Site ? SharePointItemId.RootValue : id.Id;
        AclResult aclResult = new();

        try
        {
            await foreach (var permission in EnumeratePages(
                               () => string.IsNullOrEmpty(id.DriveId)
                                   ? _sharePointClient.GetPermissionsFromSiteDrive(id.Domain, itemId, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
                                   : _sharePointClient.GetPermissionsFromDrive(id.DriveId, itemId, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint),
                               storageDescriptor, cancellationToken))
            {
                var roles = permission.Roles ?? [];
                foreach (var grantee in GetGrantees(permission))
                {
                    await AddGrantee(aclResult, grantee, roles, cache, storageDescriptor, id, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            aclResult.AddError($"Failed to get users with view permission. {e.Message}");
        }
        catch (Exception)
        {
            _logger.Warning($"Failed to get SharePoint users with view permission. " +
                           $"StorageId: \"{storageDescriptor.StorageId}\", " +
                           $"ItemId: \"{storageDescriptor.ItemId}\", " +
                           $"IntegrationProfileId: \"{integrationProfileId}\".");
            throw;
        }

        aclResult.Add(new AclIdentity(integrationProfileId));
        return aclResult;
    }

    /// <summary>
    /// The drive the descriptor's item lies in; a site or an item without a drive id gives the
    /// site's default drive.
    /// </summary>
    protected async Task<SharePointDriveItem> GetDrive(StorageDescriptor storageDescriptor)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        return string.IsNullOrEmpty(id.DriveId)
            ? await _sharePointClient.GetDefaultDrive(id.Domain, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
            : await _sharePointClient.GetDriveById(id.DriveId, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
    }

    /// <summary>
    /// All drives (document libraries) of the site, following next links.
    /// </summary>
    protected virtual async Task<List<SharePointDriveItem>> GetDrives(StorageDescriptor storageDescriptor)
    {
        var id = SharePointItemId.FromString(storageDescriptor.ItemId);
        List<SharePointDriveItem> drives = [];
        await foreach (var drive in EnumeratePages(
                           () => _sharePointClient.GetDrives(id.Domain, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint),
                           storageDescriptor, CancellationToken.None))
        {
            drives.Add(drive);
        }

        return drives;
    }

    /// <summary>
    /// The display path under the enumeration's base URL. When the base lies above the drive, the
    /// path starts with the drive's name, since the drive's URL segment may differ from it
    /// ("Shared Documents" for "Documents").
    /// </summary>
    protected virtual string GetDisplayPath(string baseUrl, string itemWebUrl, string driveWebUrl, string driveName)
    {
        var relativePath = GetDriveRelativePath(baseUrl, itemWebUrl, driveWebUrl);
        return IsSameOrChildUrl(baseUrl, driveWebUrl) ? relativePath : PathHelper.CombineCloud(driveName, relativePath);
    }

    protected virtual bool IsItemReadOnly(SharePointItemId id)
    {
        return id.IsReadOnly;
    }

    /// <summary>
    /// The item's path below the drive, or below the base URL when that lies inside the drive.
    /// </summary>
    protected string GetDriveRelativePath(string baseUrl, string itemWebUrl, string driveWebUrl)
    {
        return GetCurrentPath(IsSameOrChildUrl(baseUrl, driveWebUrl) ? baseUrl : driveWebUrl, itemWebUrl);
    }

    /// <summary>
    /// The item's path below the root URL with backslashes, decoded; empty when the item is the
    /// root or lies outside it. E.g. ("https://t/s/Shared%20Documents",
    /// "https://t/s/Shared%20Documents/A/B%20C") gives "A\B C".
    /// </summary>
    protected string GetCurrentPath(string rootWebUrl, string itemWebUrl)
    {
        if (!IsSameOrChildUrl(itemWebUrl, rootWebUrl))
        {
            return string.Empty;
        }

        return PathHelper.CombineCloud(NormalizeUrl(itemWebUrl)[NormalizeUrl(rootWebUrl).Length..]);
    }

    private async IAsyncEnumerable<StorageItemEntry> EnumerateChildren(StorageDescriptor storageDescriptor, SharePointItemId parentId, SharePointDriveItem drive, string baseUrl,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        async Task<GraphResponse<SharePointItem>> GetFirstPage()
        {
            try
            {
                return parentId.IsRootFolder
                    ? await _sharePointClient.GetRootItemsFromDrive(drive.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint)
                    : await _sharePointClient.GetItemsChildren(drive.Id, parentId.Id, storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
            }
            catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                // The folder is left out; the walk goes on with the others.
                _logger.Warning($"Failed to list folder. StatusCode: \"{e.StatusCode}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{parentId}\"");
                return new GraphResponse<SharePointItem>();
            }
        }

        await foreach (var item in EnumeratePages(GetFirstPage, storageDescriptor, cancellationToken))
        {
            yield return MapItem(item, parentId, drive, baseUrl);
        }
    }

    /// <summary>
    /// A drive's root folder as an entry under its site.
    /// </summary>
    private StorageItemEntry MapDrive(SharePointDriveItem drive, SharePointItemId driveRootId, string siteItemId, string baseUrl)
    {
        var entry = new StorageItemEntry(driveRootId.ToString(), drive.Name ?? string.Empty, true, drive.CreatedDateTime?.Ticks ?? default)
        {
            WebUrl = drive.WebUrl ?? string.Empty,
            ParentItemId = siteItemId,
            IsReadOnly = IsItemReadOnly(driveRootId)
        };
        entry.Path = entry.DisplayPath = GetDisplayPath(baseUrl, entry.WebUrl, entry.WebUrl, entry.Name);
        return entry;
    }

    private StorageItemEntry MapItem(SharePointItem item, SharePointItemId parentId, SharePointDriveItem drive, string baseUrl)
    {
        var isDirectory = item.Folder != null;
        var id = new SharePointItemId(item.Id, parentId.Domain, parentId.SiteLocalPath, item.ListItem?.Id, drive.Id,
            isDirectory ? SharePointTypeItem.Folder : SharePointTypeItem.File);

        var entry = new StorageItemEntry(id.ToString(), item.Name ?? string.Empty, isDirectory, item.CreatedDateTime?.Ticks ?? default)
        {
            WebUrl = item.WebUrl ?? string.Empty,
            ParentItemId = parentId.ToString(),
            IsReadOnly = IsItemReadOnly(id)
        };
        entry.Path = entry.DisplayPath = GetDisplayPath(baseUrl, entry.WebUrl, drive.WebUrl ?? string.Empty, drive.Name ?? string.Empty);
        return entry;
    }

    /// <summary>
    /// Fetches the first page, then follows next links. A NotFound on a later page ends the
    /// sequence quietly after what was already returned.
    /// </summary>
    private async IAsyncEnumerable<T> EnumeratePages<T>(Func<Task<GraphResponse<T>>> firstPageFunc, StorageDescriptor storageDescriptor,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var response = await firstPageFunc();
        while (true)
        {
            foreach (var item in response.Value ?? [])
            {
                yield return item;
            }

            if (string.IsNullOrEmpty(response.NextLink))
            {
                yield break;
            }

            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                response = await _sharePointClient.GetItemsChildrenByNextLink<T>(ToRelativeLink(response.NextLink), storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);
            }
            catch (ApiException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                yield break;
            }
        }
    }

    private static IEnumerable<SharePointGrantedTo> GetGrantees(SharePointPermission permission)
    {
        IEnumerable<SharePointGrantedTo?> grantees =
        [
            permission.GrantedTo,
            permission.LegacyGrantedTo,
            .. permission.GrantedToIdentities ?? [],
            .. permission.LegacyGrantedToIdentities ?? []
        ];

        return grantees.OfType<SharePointGrantedTo>();
    }

    /// <summary>
    /// A grantee's user wins over its site user, which the newer fields give beside it for the
    /// same person.
    /// </summary>
    private async Task AddGrantee(AclResult aclResult, SharePointGrantedTo grantee, IReadOnlyList<string> roles, SharePointAclCache cache,
        StorageDescriptor storageDescriptor, SharePointItemId id, CancellationToken cancellationToken)
    {
        if (grantee.User is { } user)
        {
            aclResult.Add(new AclIdentity(user.Id, user.DisplayName, user.Email, roles));
        }
        else if (grantee.SiteUser is { } siteUser)
        {
            await AddPrincipal(aclResult, siteUser.Id, siteUser.LoginName, siteUser.DisplayName, siteUser.Email, roles, cache, cancellationToken);
        }

        if (grantee.Group is { Id: not null } group)
        {
            aclResult.AddRange(WithRoles(await GetGraphGroupMembers(aclResult, cache, group.Id, false, cancellationToken), roles));
        }

        if (grantee.SiteGroup is { Id: not null } siteGroup)
        {
            var siteGroupAcl = await GetSiteGroupMembers(cache, storageDescriptor, id, siteGroup.Id, cancellationToken);
            MergeAcl(aclResult, siteGroupAcl, roles);
        }
    }

    /// <summary>
    /// A site principal: an everyone claim opens the list to everyone, a group claim adds the
    /// group's members, and a user is added under its directory id when that can be found.
    /// </summary>
    private async Task AddPrincipal(AclResult aclResult, string? siteId, string? loginName, string? displayName, string? email, IReadOnlyList<string> roles,
        SharePointAclCache cache, CancellationToken cancellationToken)
    {
        if (IsEveryoneClaim(loginName))
        {
            aclResult.MarkAsAvailableToEveryone();
            return;
        }

        if (TryGetGroupId(loginName, out var groupId, out var owners))
        {
            aclResult.AddRange(WithRoles(await GetGraphGroupMembers(aclResult, cache, groupId, owners, cancellationToken), roles));
            return;
        }

        var user = await GetDirectoryUser(cache, GetUserPrincipalName(loginName) ?? email, cancellationToken);
        aclResult.Add(user != null
            ? new AclIdentity(user.Id, user.Name ?? displayName, user.Email ?? email, roles)
            : new AclIdentity(siteId, displayName, email, roles));
    }

    private async Task<List<AclIdentity>> GetGraphGroupMembers(AclResult aclResult, SharePointAclCache cache, string groupId, bool owners, CancellationToken cancellationToken)
    {
        var key = owners ? groupId + GroupOwnersSuffix : groupId;
        if (cache.GraphGroups.TryGetValue(key, out var cached))
        {
            return cached;
        }

        List<AclIdentity> members = [];
        try
        {
            var response = owners
                ? await _graphClient.GetGroupOwners(groupId, null)
                : await _graphClient.GetGroupMembers(groupId, null);
            while (true)
            {
                members.AddRange((response.Value ?? [])
                    .Where(member => member.ODataType is null or GraphUserType)
                    .Select(member => new AclIdentity(member.Id, member.DisplayName, member.Mail ?? member.UserPrincipalName)));

                if (string.IsNullOrEmpty(response.NextLink))
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();
                response = await _graphClient.GetGroupMembersByNextLink(ToRelativeLink(response.NextLink), null);
            }
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            aclResult.AddError($"Failed to get group members. GroupId: \"{groupId}\". {e.Message}");
            return members;
        }

        cache.GraphGroups[key] = members;
        return members;
    }

    /// <summary>
    /// Members of a site group, read from the item's site. Kept per site and group, for the life of
    /// the cache.
    /// </summary>
    private async Task<AclResult> GetSiteGroupMembers(SharePointAclCache cache, StorageDescriptor storageDescriptor, SharePointItemId id, string siteGroupId,
        CancellationToken cancellationToken)
    {
        var key = $"{id.SiteLocalPath}|{siteGroupId}";
        if (cache.SiteGroups.TryGetValue(key, out var cached))
        {
            return cached;
        }

        AclResult siteGroupAcl = new();
        try
        {
            var path = GetSiteGroupUsersPath(id.SiteLocalPath, siteGroupId);
            while (!string.IsNullOrEmpty(path))
            {
                var response = await _sharePointClient.GetSiteGroupMembers(path, new Dictionary<string, string>(VerboseJsonHeaders),
                    storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint);

                foreach (var member in response.Data?.Results ?? [])
                {
                    await AddPrincipal(siteGroupAcl, member.Id.ToString(), member.LoginName, member.Title, member.Email, [], cache, cancellationToken);
                }

                path = response.Data?.NextLink is { } nextLink ? ToRelativeLink(nextLink) : null;
            }
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            siteGroupAcl.AddError($"Failed to get site group members. SiteGroupId: \"{siteGroupId}\". {e.Message}");
        }

        cache.SiteGroups[key] = siteGroupAcl;
        return siteGroupAcl;
    }

    private async Task<AclIdentity?> GetDirectoryUser(SharePointAclCache cache, string? userPrincipalName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userPrincipalName))
        {
            return null;
        }

        if (cache.Users.TryGetValue(userPrincipalName, out var cached))
        {
            return cached;
        }

        try
        {
            var member = await _graphClient.GetUser(userPrincipalName, null, cancellationToken);
            var user = new AclIdentity(member.Id, member.DisplayName, member.Mail);
            cache.Users[userPrincipalName] = user;
            return user;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds a site group's members with the permission's roles; a site group open to everyone
    /// opens the whole list.
    /// </summary>
    private static void MergeAcl(AclResult aclResult, AclResult groupAcl, IReadOnlyList<string> roles)
    {
        if (groupAcl.IsAvailableToEveryone)
        {
            aclResult.MarkAsAvailableToEveryone();
        }

        aclResult.AddRange(WithRoles(groupAcl.Identities, roles));
        aclResult.AddErrors(groupAcl.Errors);
    }

    private static IEnumerable<AclIdentity> WithRoles(IEnumerable<AclIdentity> identities, IReadOnlyList<string> roles)
    {
        return identities.Select(identity => new AclIdentity(identity.Id, identity.Name, identity.Email, [.. identity.PermissionLevels, .. roles]));
    }

    private static bool IsEveryoneClaim(string? loginName)
    {
        return !string.IsNullOrEmpty(loginName) && EveryoneClaims.Any(claim => loginName.Contains(claim, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Group claims end in the group's id, e.g. "c:0t.c|tenant|{guid}" for a security group or
    /// "c:0o.c|federateddirectoryclaimprovider|{guid}_o" for the owners of a Microsoft 365 group.
    /// </summary>
    private static bool TryGetGroupId(string? loginName, out string groupId, out bool owners)
    {
        groupId = string.Empty;
        owners = false;
        if (string.IsNullOrEmpty(loginName) || !loginName.StartsWith("c:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var value = loginName[(loginName.LastIndexOf('|') + 1)..];
        owners = value.EndsWith(GroupOwnersSuffix, StringComparison.OrdinalIgnoreCase);
        if (owners)
        {
            value = value[..^GroupOwnersSuffix.Length];
        }

        if (!Guid.TryParse(value, out _))
        {
            return false;
        }

        groupId = value;
        return true;
    }

    /// <summary>
    /// A user's claim "i:0#.f|membership|user@contoso.com" ends in the user principal name.
    /// </summary>
    private static string? GetUserPrincipalName(string? loginName)
    {
        if (string.IsNullOrEmpty(loginName) || !loginName.StartsWith("i:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var value = loginName[(loginName.LastIndexOf('|') + 1)..];
        return value.Contains('@') ? value : null;
    }

    private static string GetSiteGroupUsersPath(string? siteLocalPath, string siteGroupId)
    {
        var sitePath = string.IsNullOrEmpty(siteLocalPath) ? string.Empty : siteLocalPath.Trim('/') + "/";
        return $"{sitePath}_api/web/sitegroups/getbyid({siteGroupId})/users";
    }

    /// <summary>
    /// The server-relative path of a site, e.g. "sites/Team"; empty for the root site.
    /// </summary>
    private static string? GetSiteLocalPath(string? siteWebUrl)
    {
        return Uri.TryCreate(siteWebUrl, UriKind.Absolute, out var uri) ? Uri.UnescapeDataString(uri.AbsolutePath).Trim('/') : null;
    }

    private static string GetSiteName(SharePointItem site)
    {
        return string.IsNullOrWhiteSpace(site.Title) ? site.Name ?? string.Empty : site.Title;
    }

    /// <summary>
    /// Next links are absolute; only their path and query are sent, relative to the client's base.
    /// </summary>
    private static string ToRelativeLink(string nextLink)
    {
        return Uri.TryCreate(nextLink, UriKind.Absolute, out var uri) ? uri.PathAndQuery.TrimStart('/') : nextLink.TrimStart('/');
    }

    private static bool IsSameOrChildUrl(string url, string parentUrl)
    {
        var child = NormalizeUrl(url);
        var parent = NormalizeUrl(parentUrl);
        return parent.Length > 0
               && (child.Equals(parent, StringComparison.OrdinalIgnoreCase)
                   || child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeUrl(string? url)
    {
        return Uri.UnescapeDataString(url ?? string.Empty).TrimEnd('/');
    }
}
