/*
 * Reads, lists, downloads, uploads and resolves paths for items in Autodesk hubs, projects and
 * folders, and builds folder view ACLs. Each public method decodes the Base64 item id in the
 * StorageDescriptor into hub, project, folder and project-type parts and then calls the typed
 * `autodeskClient` with the descriptor's access token. Listings go through `EnumeratePageItems`,
 * which follows next-page links; `MapItem` turns every response item into a `StorageItemEntry`
 * whose id encodes the next level down. Uploads chain storage-object creation, a signed S3 upload,
 * upload completion and version creation. The ACL code indexes folder permissions by user, company
 * and role, then expands them over the project's users.
 */
using System.Net;
using System.Runtime.CompilerServices;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Extensions;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Helpers;
using ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;
using Microsoft.Extensions.Logging;
using Refit;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;

namespace ixvoTra.Sync.Storages.Providers.Autodesk;

/// <summary>
/// Holds no mutable state beyond the injected client and logger, so every call rebuilds its ids
/// from the descriptor it receives. Forbidden and NotFound API errors usually become null, an empty
/// result or an ACL error rather than an exception; UploadFileAsync rethrows them instead.
/// </summary>
public class AutodeskStorageProvider(IAutodeskClient autodeskClient, ILogger<AutodeskStorageProvider> logger) : IAutodeskStorageProvider
{
    /// <summary>
    /// Hub ids carry this prefix, while the account-level project listing wants it stripped.
    /// ToAccountId removes it and ToProjectId adds it back, so "b.abc" becomes "abc" and project
    /// "p1" becomes "b.p1".
    /// </summary>
    private const string HubIdPrefix = "b.";

    /// <summary>
    /// Passed by FindPathSegments so that folder listings return only subfolders. It only has an
    /// effect when the listed item decodes as a Folders id, because EnumerateItems forwards queries
    /// only in that branch.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FolderFilterQuery = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["filter[type]"] = "folders"
    };

    /// <summary>
    /// Base filter for FindLatestItemByName. That method copies it into a new dictionary before
    /// adding the name filter, so this shared static instance is never changed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VersionSearchFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["filter[type]"] = "versions",
        ["filter[attributes.extension.type]"] = "versions:autodesk.bim360:File"
    };

    /// <summary>
    /// Used only for the first page of GetProjectUsers, asking for active users with the given
    /// limit. Later pages follow the server's next link, which carries its own query.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> UsersFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["filter[status]"] = "active",
        ["limit"] = "200"
    };

    /// <summary>
    /// Returns an entry for a Projects or Folders id and null for every other type or when the
    /// response has no data. A project is fetched by hub and project id and mapped as read-only,
    /// with its root folder as the folder part. A folder is fetched by project and folder id and
    /// keeps the read-only flag from the incoming id.
    /// </summary>
    public async Task<StorageItemEntry> GetFolder(StorageDescriptor storageDescriptor, CancellationToken cancellationToken = default)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        // Cancellation is checked once here, before any request; the token is not passed on to the
        // client calls.
        cancellationToken.ThrowIfCancellationRequested();
        // A descriptor whose id cannot be decoded ends here with ArgumentNullException instead of
        // a null result.
        ArgumentNullException.ThrowIfNull(id);

        AutodeskResponse<AutodeskItem> result;
        switch (id.Type)
        {
            case AutodeskItemType.Projects:
                ArgumentException.ThrowIfNullOrEmpty(id.HubId);
                ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);

                result = await autodeskClient.GetProject(id.HubId, id.ProjectsId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
                break;
            case AutodeskItemType.Folders:
                ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
                ArgumentException.ThrowIfNullOrEmpty(id.FolderId);

                result = await autodeskClient.GetFolder(id.ProjectsId, id.FolderId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
                break;
            // Hubs, Items, Versions and any other types have no single-item lookup here, so
            // callers get null.
            default:
                return null;
        }

        var item = result.Data;
        if (item == null)
        {
            return null;
        }

        // For a project, item.Id becomes the project id and the root folder relationship becomes
        // the folder id, so the resulting entry can be listed with EnumerateTopFolders. For a
        // folder, the entry keeps the parent's project id and uses item.Id as its folder id.
        return id.Type == AutodeskItemType.Projects ? MapItem(item, id.HubId, item.Id, item.Relationships?.RootFolder?.Data?.Id, id.ProjectType, true) : MapItem(item, id.HubId, id.ProjectsId, item.Id, id.ProjectType, id.IsReadOnly);
    }

    /// <summary>
    /// Streams the children of the decoded item lazily; nothing is requested until the caller
    /// starts enumerating. Hubs yield projects, Projects yield top folders and Folders yield folder
    /// contents. Every other type, and an id that does not decode, yields nothing.
    /// </summary>
    public async IAsyncEnumerable<StorageItemEntry> EnumerateItems(StorageDescriptor storageDescriptor, IReadOnlyDictionary<string, string>? queries = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId)?.Type;
        if (id is null)
        {
            yield break;
        }

        // Only the Folders branch receives `queries`, so a filter such as FolderFilterQuery is
        // silently ignored when listing a hub or a project.
        switch (id)
        {
            case AutodeskItemType.Hubs:
            {
                await foreach (var item in EnumerateProjects(storageDescriptor, cancellationToken))
                {
                    yield return item;
                }
                break;
            }
            case AutodeskItemType.Projects:
            {
                await foreach (var item in EnumerateTopFolders(storageDescriptor, cancellationToken))
                {
                    yield return item;
                }
                break;
            }
            case AutodeskItemType.Folders:
            {
                await foreach (var item in EnumerateFolders(storageDescriptor, cancellationToken, queries))
                {
                    yield return item;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Resolves a signed S3 URL for the file's latest version through GetS3Uri and buffers the
    /// whole download into a MemoryStream, so memory use grows with file size. Forbidden or
    /// NotFound from the Autodesk API or the S3 request gives null; other failures are logged and
    /// rethrown.
    /// </summary>
    public async Task<Stream?> DownloadMessageContent(StorageDescriptor storageDescriptor, CancellationToken cancellationToken)
    {
        try
        {
            var memoryStream = new MemoryStream();
            var uri = await GetS3Uri(storageDescriptor);
            var autodeskS3Client = RestService.For<IAutodeskS3Client>(uri.GetLeftPart(UriPartial.Authority));
            await using var contentStream = await autodeskS3Client.DownloadContent(uri.PathAndQuery.TrimStart('/'));
            await contentStream.CopyToAsync(memoryStream, cancellationToken);

            return memoryStream;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general handler so that it is never logged as a
            // download failure.
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception e)
        {
            logger.Error(e, $"Failed to download file. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        // Reached only after the Forbidden or NotFound handler, which treats a missing or
        // inaccessible file as "no content".
        return null;
    }

    /// <summary>
    /// Returns the signed S3 URL as a string without downloading anything. Forbidden or NotFound
    /// leaves `url` null; other errors are logged as warnings and rethrown.
    /// </summary>
    public async Task<string?> GetMessageDownloadUrl(StorageDescriptor storageDescriptor)
    {
        string? url = null;
        try
        {
            url = (await GetS3Uri(storageDescriptor)).ToString();
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception)
        {
            logger.Warning($"Failed to get message download url. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return url;
    }

    /// <summary>
    /// Walks `path` one segment at a time, starting from the descriptor's item, and returns one
    /// entry per non-blank segment, in order from the start item down to the last segment. A
    /// missing segment makes the whole result empty unless `createIfNotExists` is set, in which
    /// case the folder is created under the last folder found. Example: for "A/B" with A present
    /// and B missing, the result is [A, created B]; without the flag it is [].
    /// </summary>
    public async Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path, bool createIfNotExists = false, CancellationToken cancellationToken = default)
    {
        string[] segments = PathHelper.GetPathSegments(path);
        List<StorageItemEntry> pathSegmentsEntries = [];
        string searchedFolderId = storageDescriptor.ItemId;
        // Blank segments are skipped, so "A//B" resolves the same as "A/B", and an empty path
        // returns an empty list.
        foreach (string folderName in segments.Where(folderName => !string.IsNullOrWhiteSpace(folderName)))
        {
            StorageItemEntry? searchedFolderEntry = null;
            StorageDescriptor tempDescriptor = storageDescriptor.WithItemId(searchedFolderId);
            // Each step lists only the current folder, using `searchedFolderId` as the new item
            // id, so the lookup cost grows with the number of siblings at each level.
            await foreach (StorageItemEntry item in EnumerateItems(tempDescriptor, FolderFilterQuery, cancellationToken))
            {
                // The match is ordinal and case-sensitive, and the first matching child wins when
                // several share the same name.
                if (!item.Name.Equals(folderName, StringComparison.Ordinal))
                {
                    continue;
                }

                searchedFolderId = item.ItemId;
                searchedFolderEntry = item;
                break;
            }

            if (searchedFolderEntry == null)
            {
                if (!createIfNotExists)
                {
                    return [];
                }

                // The folder is created under the last folder resolved, or under the start item
                // for the first segment. A Forbidden or NotFound failure makes CreateFolder return
                // null, which empties the whole result, including segments already resolved.
                AutodeskItem? createdItem = await CreateFolder(storageDescriptor.WithItemId(searchedFolderId), folderName);
                if (createdItem == null)
                {
                    return [];
                }

                // The parent id supplies the hub, project and project type for the new entry,
                // because the create response describes only the folder itself.
                var itemId = AutodeskId.FromBase64(searchedFolderId);
                ArgumentNullException.ThrowIfNull(itemId, nameof(itemId));

                // The entry keeps the default read-only flag of false, and its id becomes the
                // parent for the next segment.
                searchedFolderEntry = MapItem(createdItem, itemId.HubId, itemId.ProjectsId, createdItem.Id, itemId.ProjectType);
                searchedFolderId = searchedFolderEntry.ItemId;
            }

            pathSegmentsEntries.Add(searchedFolderEntry);
            searchedFolderEntry = null;
        }

        return pathSegmentsEntries;
    }

    /// <summary>
    /// Sends a folder-creation body naming the parent folder from the descriptor's id. The name
    /// goes through AutodeskHelper.PrepareFolderName, so the stored name may differ from `name`.
    /// The created item is returned, or null on Forbidden or NotFound; other errors are logged and
    /// rethrown.
    /// </summary>
    private async Task<AutodeskItem?> CreateFolder(StorageDescriptor storageDescriptor, string name)
    {
        try
        {
            var itemId = AutodeskId.FromBase64(storageDescriptor.ItemId);
            // The parent must decode with both a project and a folder id; a project-level or
            // hub-level id fails here and is logged and rethrown by the general handler.
            ArgumentException.ThrowIfNullOrEmpty(itemId?.ProjectsId);
            ArgumentException.ThrowIfNullOrEmpty(itemId.FolderId);

            AutodeskResponse<AutodeskItem> body = new()
            {
                Data = new AutodeskItem
                {
                    Type = "folders",
                    Attributes = new AutodeskAttribute
                    {
                        Name = AutodeskHelper.PrepareFolderName(name),
                        Extension = new AutodeskAttributeExtension { Type = "folders:autodesk.bim360:Folder", Version = "1.0" }
                    },
                    Relationships = new AutodeskRelationships { Parent = new AutodeskResponse<AutodeskItem> { Data = new AutodeskItem { Type = "folders", Id = itemId.FolderId } } }
                }
            };

            var createFolder = await autodeskClient.CreateFolder(itemId.ProjectsId, body, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
            return createFolder.Data;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception)
        {
            logger.Warning($"Failed to create folder. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return null;
    }

    /// <summary>
    /// Uploads in five dependent steps: create a storage object in the target folder, get a signed
    /// upload URL for it, send the bytes to S3, mark the upload complete, then create an item with
    /// a first version that points at the object. The target id must decode with hub, project,
    /// folder and project type. A Conflict from any step after the object is created falls back to
    /// the newest version that already has this name. All other failures are logged and rethrown,
    /// Forbidden and NotFound included.
    /// </summary>
    public async Task<StorageItemEntry?> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream, string name, CancellationToken cancellationToken)
    {
        try
        {
            var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(id?.HubId);
            ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
            ArgumentException.ThrowIfNullOrEmpty(id.FolderId);
            ArgumentException.ThrowIfNullOrEmpty(id.ProjectType);

            // The object id is the storage id that ParseObjectId later splits into the project and
            // object key used by the signed-upload calls.
            string? objectId = await CreateStorageObject(storageDescriptor, id, name);
            if (string.IsNullOrWhiteSpace(objectId))
            {
                // This exception, like a Conflict from CreateStorageObject itself, is outside the
                // inner Conflict handler, so it reaches the outer general handler and is logged
                // and rethrown.
                throw new ArgumentException("objectId cannot be null or empty.");
            }

            try
            {
                (string projectId, string objectKey) = ParseObjectId(objectId);
                // The returned upload key is needed again by CompleteUpload, so `uploadKeys` has
                // to stay alive until that call.
                AutodeskS3Upload uploadKeys = await autodeskClient.GenerateS3Url(projectId, objectKey, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);

                await using var memoryStream = new MemoryStream();
                // The source is copied into memory first, so the whole file is held in RAM and the
                // S3 request gets a stream that can be rewound.
                await stream.CopyToAsync(memoryStream, cancellationToken);
                // CopyToAsync leaves the position at the end of the copy; without this rewind the
                // upload would send zero bytes.
                memoryStream.Seek(0, SeekOrigin.Begin);

                var uploadUri = uploadKeys.GetUrl();
                var autodeskS3Client = RestService.For<IAutodeskS3Client>(uploadUri.GetLeftPart(UriPartial.Authority));
                var streamContent = new StreamContent(memoryStream);
                await autodeskS3Client.UploadContent(streamContent, uploadUri.PathAndQuery.TrimStart('/'));

                // The upload key from GenerateS3Url ties this completion call to the bytes just
                // sent.
                AutodeskCompleteUpload body = new(uploadKeys.UploadKey);
                await autodeskClient.CompleteUpload(projectId, objectKey, body, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);

                // The entry is mapped with the target folder's hub, project and project type,
                // because the version response carries none of them.
                var item = await CreateVersion(storageDescriptor, id, name, objectId);
                return MapItem(item, id.HubId, id.ProjectsId, id.FolderId, id.ProjectType);
            }
            catch (ApiException e) when (e.StatusCode == HttpStatusCode.Conflict)
            {
                // A Conflict is taken to mean the file already exists, so the newest matching
                // version is looked up by name. Null is returned when none is found, rather than
                // an exception.
                var existingItem = await FindLatestItemByName(id, name, storageDescriptor.AccessToken);
                return existingItem == null ? null : MapItem(existingItem, id.HubId, id.ProjectsId, id.FolderId, id.ProjectType);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            logger.Warning($"Failed to upload file \"{name}\". StatusCode: \"{e.StatusCode}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }
        catch (Exception)
        {
            logger.Warning($"Failed to upload file \"{name}\". StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");

            throw;
        }
    }

    /// <summary>
    /// Builds a "/"-joined display path for a folder by walking up its parents, then adding the
    /// project and the hub. Items are gathered child first and reversed at the end, so a folder
    /// Sheets under Plans gives "Hub/Project/Plans/Sheets". Forbidden or NotFound gives null; other
    /// errors are logged and rethrown.
    /// </summary>
    public async Task<string?> GetPathAsync(StorageDescriptor storageDescriptor)
    {
        try
        {
            var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(id?.HubId);
            ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
            ArgumentException.ThrowIfNullOrEmpty(id.FolderId);
            ArgumentException.ThrowIfNullOrEmpty(id.ProjectType);

            // The recursive overload stops at the first folder whose name contains a GUID, or when
            // a fetch fails, so only the folders below that point are included.
            var items = await GetPathAsync(storageDescriptor, []);

            var p = await autodeskClient.GetProject(id.HubId, id.ProjectsId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
            if (p.Data != null)
            {
                items.Add(p.Data);
            }

            // Add the Autodesk account folder by calling the Hub API
            var h = await autodeskClient.GetHub(id.HubId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
            if (h.Data != null)
            {
                items.Add(h.Data);
            }

            // An item without a name adds an empty segment, because string.Join writes null values
            // as empty strings.
            return string.Join("/", items.Select(x => x.Attributes?.Name).Reverse());
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception)
        {
            logger.Warning($"Failed to get path. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return null;
    }

    /// <summary>
    /// Loads the project's users first and then builds the ACL from them. If the users cannot be
    /// loaded, GetProjectUsers returns an empty list, and the overload below then returns a partial
    /// ACL made from direct user permissions only.
    /// </summary>
    public async Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor,
        string? integrationProfileId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AutodeskUser> projectUsers = await GetProjectUsers(storageDescriptor, cancellationToken);
        return await GetUsersWithViewPermissionAsync(projectUsers, storageDescriptor, integrationProfileId, cancellationToken);
    }

    /// <summary>
    /// Builds the view ACL for the folder in the descriptor's id. Only ACTIVE permissions count,
    /// and a user is included when any of its direct, company or role permissions grants VIEW as an
    /// action or inherited action. On success, and after a Forbidden or NotFound, the integration
    /// profile identity is appended as the last entry. Example: direct permissions exist for users
    /// A and B, and only A is a project user; A's entry merges all three sources, B is added from
    /// its direct entry, and the profile identity follows.
    /// </summary>
    public async Task<AclResult> GetUsersWithViewPermissionAsync(IReadOnlyList<AutodeskUser> projectUsers,
        StorageDescriptor storageDescriptor, string? integrationProfileId, CancellationToken cancellationToken = default)
    {
        // This check runs before the try block, so a missing profile id surfaces as an
        // ArgumentException instead of an ACL error.
        if (string.IsNullOrWhiteSpace(integrationProfileId))
        {
            logger.Warning($"Failed to get Autodesk folder ACL. integrationProfileId is null or empty.");
            throw new ArgumentException("integrationProfileId");
        }

        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.FolderId);

        AclResult aclResult = new();
        try
        {
            IReadOnlyCollection<AutodeskPermission> permissions = await autodeskClient.GetFolderPermissions(id.ProjectsId, id.FolderId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
            // Permissions from subjects that are not active are dropped before indexing, so they
            // never grant access through any of the three paths.
            IReadOnlyCollection<AutodeskPermission> activePermissions = permissions.Where(x => x.SubjectStatus == AutodeskSubjectStatus.ACTIVE).ToArray();
            PermissionIndexes permissionIndexes = BuildPermissionIndexes(activePermissions);
            // The direct entries serve three purposes: the partial result, the email fallback in
            // BuildPermissionAclByUserId, and the top-up of users missing from the project list.
            Dictionary<string, AclIdentity> directAclByUserId = BuildDirectUserAclByUserId(permissionIndexes.DirectPermissionsByUserId);

            if (projectUsers.Count == 0)
            {
                const string partialResultReason = "Failed to load Autodesk project users for ACL expansion. " +
                                                   "Returning partial ACL based on direct user permissions only.";
                logger.Warning($"{partialResultReason} " +
                               $"UsersReturned: \"{directAclByUserId.Count}\", " +
                               $"StorageId: \"{storageDescriptor.StorageId}\", " +
                               $"ItemId: \"{storageDescriptor.ItemId}\", " +
                               $"IntegrationProfileId: \"{integrationProfileId}\".");

                aclResult.AddError(partialResultReason);
                aclResult.AddRange(directAclByUserId.Values);
                AddAccountIntegrationProfile(aclResult, integrationProfileId);
                return aclResult;
            }

            // Expanded entries are built from the full project user list, so company and role
            // grants reach users who have no direct permission.
            Dictionary<string, AclIdentity> usersWithViewPermission = BuildPermissionAclByUserId(projectUsers, permissionIndexes, directAclByUserId);
            // TryAdd leaves every expanded entry in place and only adds direct-permission users
            // missing from the project list, for example users without an Autodesk id there.
            foreach (var directPermission in directAclByUserId)
            {
                usersWithViewPermission.TryAdd(directPermission.Key, directPermission.Value);
            }

            aclResult.AddRange(usersWithViewPermission.Values);
            AddAccountIntegrationProfile(aclResult, integrationProfileId);
            return aclResult;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // A Forbidden or NotFound is recorded as an error on the result rather than thrown,
            // and the result then holds only the profile identity added below.
            aclResult.AddError($"Failed to get users with view permission. {e.Message}");
        }
        catch (Exception)
        {
            logger.Warning($"Failed to get Autodesk users with view permission. " +
                           $"StorageId: \"{storageDescriptor.StorageId}\", " +
                           $"ItemId: \"{storageDescriptor.ItemId}\", " +
                           $"IntegrationProfileId: \"{integrationProfileId}\".");
            throw;
        }

        AddAccountIntegrationProfile(aclResult, integrationProfileId);
        return aclResult;
    }

    /// <summary>
    /// Collects all active project users across pages. A NotFound on any page ends paging while
    /// keeping the users already read. Forbidden or NotFound from elsewhere returns an empty list;
    /// other errors are logged and rethrown.
    /// </summary>
    public async Task<IReadOnlyList<AutodeskUser>> GetProjectUsers(StorageDescriptor storageDescriptor, CancellationToken cancellationToken)
    {
        try
        {
            var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(id?.ProjectsId);

            // An empty link means "first page", so the first request uses GetProjectUsers with
            // UsersFilter and later ones follow the pagination URL.
            string? nextLink = string.Empty;
            List<AutodeskUser> users = [];
            Func<string, Task<AutodeskResultsResponse<AutodeskUser>>> nextPageFunc = GetNextPageFunc<AutodeskResultsResponse<AutodeskUser>>(storageDescriptor.AccessToken);
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                AutodeskResultsResponse<AutodeskUser> result;
                try
                {
                    result = string.IsNullOrEmpty(nextLink)
                        ? await autodeskClient.GetProjectUsers(id.ProjectsId, UsersFilter, storageDescriptor.AccessToken,
                            AccountIntegrationType.Autodesk)
                        : await nextPageFunc(nextLink);
                }
                catch (ApiException e) when (e.StatusCode == HttpStatusCode.NotFound)
                {
                    // HTTP/1.1 404 Not Found
                    // Cache-Control: no-cache, no-store, must-revalidate
                    // Cache-Control: no-store
                    // Content-Type: application/json
                    // Date: Fri, 16 May 2025 14:39:31 GMT
                    // Pragma: no-cache
                    // Server: nginx
                    // Strict-Transport-Security: max-age=15724800; includeSubDomains
                    // Content-Length: 36
                    //
                    // {
                    //     "error": "Project users not found."
                    // }
                    break;
                }

                // A page whose results are null or not a List ends paging with the users collected
                // so far.
                if (result.Results is not List<AutodeskUser> page)
                {
                    break;
                }

                users.AddRange(page);
                // A null or empty next URL ends the loop after this page.
                nextLink = result.Pagination?.NextUrl;
            } while (!string.IsNullOrEmpty(nextLink));

            return users;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
        }
        catch (Exception)
        {
            logger.Warning($"Failed to get project users. " +
                           $"StorageId: \"{storageDescriptor.StorageId}\", " +
                           $"ItemId: \"{storageDescriptor.ItemId}\"");
            throw;
        }

        return [];
    }

    /// <summary>
    /// Lists a project's top folders. The id must carry a folder part even though it is a project
    /// id; GetFolder and MapProject supply it as the root folder. Names rejected by
    /// AutodeskHelper.ValidateName are skipped. Each folder entry keeps the project's hub, project
    /// and project type, with item.Id as its folder id.
    /// </summary>
    private async IAsyncEnumerable<StorageItemEntry> EnumerateTopFolders(StorageDescriptor storageDescriptor, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.HubId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.FolderId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectType);

        Func<Task<AutodeskResponseArray<AutodeskItem>>> firstPageFunc = () => autodeskClient.GetTopFolders(id.HubId, id.ProjectsId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
        Func<string, Task<AutodeskResponseArray<AutodeskItem>>> nextPageFunc = GetNextPageFunc<AutodeskResponseArray<AutodeskItem>>(storageDescriptor.AccessToken);
        await foreach (var item in EnumeratePageItems(firstPageFunc, nextPageFunc, response => (response.Data, response.Links?.NextLink?.Href), cancellationToken, AutodeskHelper.ValidateName))
        {
            yield return MapItem(item, id.HubId, id.ProjectsId, item.Id, id.ProjectType);
        }
    }

    /// <summary>
    /// Lists the hub's projects from the account-level listing and fetches each active one again
    /// from the hub endpoint to build its entry. A project with a null status counts as active. A
    /// project that fails that second fetch with Forbidden or NotFound, or that returns no data, is
    /// skipped. Only a Forbidden can be rethrown at the end; NotFound failures alone leave the
    /// sequence empty.
    /// </summary>
    public async IAsyncEnumerable<StorageItemEntry> EnumerateProjects(StorageDescriptor storageDescriptor, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.HubId);

        // The account listing takes the hub id without the "b." prefix, so hub "b.abc" is queried
        // as account "abc".
        string accountId = ToAccountId(id.HubId);
        Func<Task<AutodeskResultsResponse<AutodeskProjectItem>>> firstPageFunc = () => autodeskClient.GetProjects(accountId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
        Func<string, Task<AutodeskResultsResponse<AutodeskProjectItem>>> nextPageFunc = GetNextPageFunc<AutodeskResultsResponse<AutodeskProjectItem>>(storageDescriptor.AccessToken);

        // Holds the first Forbidden error from any project, whatever that project's status is. It
        // is rethrown only when no project could be returned at all.
        Refit.ApiException? firstForbiddenProjectFailure = null;
        bool enumeratedAny = false;
        int skippedNonActiveCount = 0;

        await foreach (var item in EnumeratePageItems(firstPageFunc, nextPageFunc, response => (response.Results, response.Pagination?.NextUrl), cancellationToken))
        {
            // The /project/v1/hubs/:id/projects endpoint returns every project associated with the account, including inactive (soft-deleted) projects. Skip the ones the user has inactivated rather than surfacing them as if accessible.
            if (item.Status is not null && item.Status != AutodeskProjectStatus.Active)
            {
                skippedNonActiveCount++;
                continue;
            }

            // The hub-level fetch expects the prefixed form, so an admin project id "p1" becomes
            // "b.p1"; an id that already has the prefix is kept.
            string itemId = ToProjectId(item.Id);

            AutodeskResponse<AutodeskItem> result;
            try
            {
                result = await autodeskClient.GetProject(id.HubId, itemId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
            }
            catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                if (e.StatusCode == HttpStatusCode.Forbidden && firstForbiddenProjectFailure is null)
                {
                    firstForbiddenProjectFailure = e;
                }

                // Propagated when the admin API returned the project but the BIM 360 API refuses access (commonly 403, occasionally 404).
                logger.Warning($"Skipping Autodesk project \"{item.Name}\" ({itemId}): not accessible ({(int)e.StatusCode}). StorageId: \"{storageDescriptor.StorageId}\"");
                continue;
            }

            // A project that responds but has no data is skipped and does not count toward
            // `enumeratedAny`.
            if (result.Data == null)
            {
                continue;
            }

            enumeratedAny = true;
            yield return MapProject(item, result.Data, id.HubId, id.ProjectType);
        }

        // The skip count is logged once, after enumeration has finished, and only if the caller
        // enumerates to the end.
        if (skippedNonActiveCount > 0)
        {
            logger.Info($"Skipped {skippedNonActiveCount} Autodesk project(s) with a non-active status. StorageId: \"{storageDescriptor.StorageId}\"");
        }

        if (!enumeratedAny && firstForbiddenProjectFailure is not null)
        {
            // The hub is accessible but every project is non-active (typically the 403 the v2 API returns for inactive projects). Re-raise so the original badRequest reason propagates to the caller instead of being swallowed as an empty storage.
            throw firstForbiddenProjectFailure;
        }
    }

    /// <summary>
    /// Lists the children of a folder, passing `queries` to the contents request; FindPathSegments
    /// uses this to ask for subfolders only. Children that fail AutodeskHelper.ValidateName are
    /// skipped, and each child is mapped with its own id as the folder part.
    /// </summary>
    private async IAsyncEnumerable<StorageItemEntry> EnumerateFolders(StorageDescriptor storageDescriptor, [EnumeratorCancellation] CancellationToken cancellationToken, IReadOnlyDictionary<string, string>? queries = null)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.HubId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.FolderId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectType);

        Func<Task<AutodeskResponseArray<AutodeskItem>>> firstPageFunc = () => autodeskClient.GetContents(id.ProjectsId, id.FolderId, queries, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
        Func<string, Task<AutodeskResponseArray<AutodeskItem>>> nextPageFunc = GetNextPageFunc<AutodeskResponseArray<AutodeskItem>>(storageDescriptor.AccessToken);
        await foreach (var item in EnumeratePageItems(firstPageFunc, nextPageFunc, response => (response.Data, response.Links?.NextLink?.Href), cancellationToken, AutodeskHelper.ValidateName))
        {
            yield return MapItem(item, id.HubId, id.ProjectsId, item.Id, id.ProjectType);
        }
    }

    /// <summary>
    /// Shared pager: requests the first page, then follows the next link returned by `pageSelector`
    /// until it is empty. Items are streamed as each page arrives, so a caller that stops early
    /// makes no further requests. A NotFound on any page ends the sequence quietly, even after
    /// earlier pages were yielded, and a page with null items ends it as well.
    /// </summary>
    private async IAsyncEnumerable<TItem> EnumeratePageItems<TResponse, TItem>(Func<Task<TResponse>> firstPageFunc,
        Func<string, Task<TResponse>> nextPageFunc,
        Func<TResponse, (IEnumerable<TItem>? Items, string? NextLink)> pageSelector,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        Func<TItem, bool>? filter = null)
    {
        // The empty string means "first page"; after that, a real link is always sent through
        // `nextPageFunc`.
        string? nextLink = string.Empty;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            TResponse response;
            try
            {
                response = string.IsNullOrEmpty(nextLink)
                    ? await firstPageFunc()
                    : await nextPageFunc(nextLink);
            }
            catch (ApiException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A NotFound, for example on a folder deleted while being listed, ends the
                // sequence without an exception.
                yield break;
            }

            var (items, pageNextLink) = pageSelector(response);
            if (items is not { } data)
            {
                yield break;
            }

            // The next link is stored before this page's items are yielded, so the loop condition
            // uses this page's link once the caller asks for more.
            nextLink = pageNextLink;

            foreach (TItem result in data)
            {
                // The filter drops single items but never stops paging.
                if (filter != null && !filter(result))
                {
                    continue;
                }

                yield return result;
            }
        } while (!string.IsNullOrEmpty(nextLink));
    }

    /// <summary>
    /// Resolves a signed S3 URL for the latest version of a file. The item's versions are fetched,
    /// the first version's storage object id is split into project and object key, and a signed URL
    /// is requested for that pair. The id must decode as an item id with both a project and an item
    /// part.
    /// </summary>
    private async Task<Uri> GetS3Uri(StorageDescriptor storageDescriptor)
    {
        var id = AutodeskItemId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.ItemId);

        var versions = await autodeskClient.GetItemVersions(id.ProjectsId, id.ItemId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk);
        // Uses the first version in the list and its storage relationship; a missing storage id is
        // reported below with the descriptor's ids in the message.
        string? storageDataId = versions.Data?.First().Relationships?.Storage?.Data.Id;

        const string name = nameof(storageDataId);
        if (string.IsNullOrEmpty(storageDataId))
        {
            throw new ArgumentException($"Failed to get S3 url. {name} cannot be null or empty. StorageId: \"{storageDescriptor.StorageId}\" ItemId: '{storageDescriptor.ItemId}'", name);
        }

        (string projectId, string objectKey) = ParseObjectId(storageDataId);
        // The same ParseObjectId split is used by UploadFileAsync for the upload side.
        var downloadUrl = new Uri((await autodeskClient.GetS3Url(projectId, objectKey, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk)).Url);

        return downloadUrl;
    }

    /// <summary>
    /// Turns an item into an entry whose id tells the next call what to fetch. Items and Versions
    /// become file entries keyed by project and item id. Every other type becomes a container entry
    /// keyed by hub, project, folder, project type, item type and read-only flag, with a web URL.
    /// It throws when the item has no id.
    /// </summary>
    private StorageItemEntry MapItem(AutodeskItem item, string hubId, string projectId, string? folderId, string projectType, bool isReadOnly = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(item.Id);
        var type = item.MapType();

        // Only the Items type is marked as not a directory; the version branch below keeps this
        // flag true. In the container branch this flag is always true, since Items never reaches it.
        var isDirectory = type is not AutodeskItemType.Items;
        switch (type)
        {
            case AutodeskItemType.Items:
            case AutodeskItemType.Versions:
            {
                // A version is keyed by the item it belongs to, taken from its item relationship,
                // so downloads through GetS3Uri look up versions of that parent item.
                string? fileId = type == AutodeskItemType.Versions ? item.Relationships?.Item?.Data.Id : item.Id;
                var itemId = new AutodeskItemId { ProjectsId = projectId, ItemId = fileId };
                string? name = item.Attributes?.Name ?? item.Attributes?.DisplayName;

                // The file name falls back from Name to DisplayName and then to the raw id, so the
                // entry always has a name.
                string fileName = name ?? item.Id;

                // The creation time is stored as ticks, or 0 when it is missing; file entries have
                // no web URL and no read-only flag.
                return new StorageItemEntry(itemId.ToString(), fileName, isDirectory, item.Attributes?.CreateTime?.Ticks ?? default);
            }

            default:
            {
                // Every container type except Folders is forced read-only, for example hubs and
                // projects; folders keep the flag the caller passed in.
                isReadOnly = type is not AutodeskItemType.Folders || isReadOnly;

                var itemId = new AutodeskId
                {
                    HubId = hubId,
                    ProjectsId = projectId,
                    FolderId = folderId,
                    ProjectType = projectType ?? item.Attributes?.Extension.Data?.ProjectType,
                    Type = type,
                    IsReadOnly = isReadOnly
                };

                // The web view link is URL-decoded, and an empty string is used when the item has
                // no such link.
                return new StorageItemEntry(itemId.ToString(), item.Attributes?.Name ?? item.Id, isDirectory, item.Attributes?.CreateTime?.Ticks ?? default)
                {
                    WebUrl = WebUtility.UrlDecode(item.Links?.WebView?.Href) ?? string.Empty,
                    IsReadOnly = isReadOnly
                };
            }
        }
    }

    /// <summary>
    /// Maps the hub-level project like GetFolder's project branch, read-only with the root folder
    /// as its folder part. The name and reference number are then replaced with the values from the
    /// account-level project.
    /// </summary>
    private StorageItemEntry MapProject(AutodeskProjectItem adminProject, AutodeskItem dataProject, string hubId, string projectType)
    {
        var entry = MapItem(dataProject, hubId, dataProject.Id, dataProject.Relationships?.RootFolder?.Data?.Id, projectType, true);
        entry.Name = adminProject.Name;
        entry.ReferenceNumber = adminProject.JobNumber;
        return entry;
    }

    /// <summary>
    /// Splits a storage id on ':' and then splits its last part on '/'. The text before the first
    /// '/' becomes the project part and the text after the last '/' becomes the object part.
    /// Example: "a:b:bucket/key" gives ("bucket", "key"). With no '/', both parts equal the last
    /// ':' segment.
    /// </summary>
    private (string projectId, string objectId) ParseObjectId(string id)
    {
        string[] split = id.Split(':');
        string projectId = split.Last().Split('/').First();
        string objectId = split.Last().Split('/').Last();
        return (projectId, objectId);
    }

    /// <summary>
    /// Creates the storage object that will hold the uploaded bytes, targeted at the folder in
    /// `id`. Returns null when the project or folder id is missing, which makes UploadFileAsync
    /// throw, and otherwise returns the created object's id.
    /// </summary>
    private async Task<string?> CreateStorageObject(StorageDescriptor storageDescriptor, AutodeskId id, string fileName)
    {
        if (id.ProjectsId == null)
        {
            return null;
        }

        if (id.FolderId == null)
        {
            return null;
        }

        AutodeskResponse<AutodeskCreateStorageObject> body = new()
        {
            Data = new AutodeskCreateStorageObject
            {
                Type = "objects",
                Attributes = new AutodeskAttribute
                {
                    Name = fileName
                },
                RelationShips = new AutodeskRelationships
                {
                    Target = new AutodeskResponse<AutodeskItem>
                    {
                        Data = new AutodeskItem
                        {
                            Type = "folders",
                            Id = id.FolderId
                        }
                    }
                }
            }
        };

        return (await autodeskClient.CreateStorageObject(id.ProjectsId, body, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk)).Data?.Id;
    }

    /// <summary>
    /// Creates the item together with its first version in one request; the version references the
    /// storage object that the bytes were uploaded to. A response without data is turned into an
    /// ArgumentException, which the caller logs and rethrows.
    /// </summary>
    private async Task<AutodeskItem> CreateVersion(StorageDescriptor storageDescriptor, AutodeskId id, string fileName, string objectId)
    {
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
        AutodeskResponseIncluded<AutodeskItem> body = new()
        {
            Data = new AutodeskItem
            {
                Type = "items",
                Attributes = new AutodeskAttribute
                {
                    DisplayName = fileName,
                    Extension = new AutodeskAttributeExtension { Type = "items:autodesk.bim360:File", Version = "1.0" }
                },
                Relationships = new AutodeskRelationships
                {
                    Tip = new AutodeskResponse<AutodeskItem>
                    {
                        Data = new AutodeskItem
                        {
                            Type = "versions",
                            Id = "1"
                        }
                    },
                    Parent = new AutodeskResponse<AutodeskItem>
                    {
                        Data = new AutodeskItem
                        {
                            Type = "folders",
                            Id = id.FolderId
                        }
                    }
                }
            },
            Included =
            [
                new AutodeskItem
                {
                    // The tip relationship above and this included version share the id "1", which
                    // pairs the tip with this entry inside the request body.
                    Type = "versions",
                    Id = "1",
                    Attributes = new AutodeskAttribute
                    {
                        DisplayName = fileName,
                        Extension = new AutodeskAttributeExtension { Type = "versions:autodesk.bim360:File", Version = "1.0" }
                    },
                    Relationships = new AutodeskRelationships
                    {
                        Storage = new AutodeskStorage
                        {
                            Data = new AutodeskData
                            {
                                Type = "objects",
                                Id = objectId
                            }
                        }
                    }
                }
            ]
        };

        return (await autodeskClient.CreateVersion(id.ProjectsId, body, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk)).Data ?? throw new ArgumentException("Failed to create version.");
    }

    /// <summary>
    /// Recursively collects the folder in the descriptor's id, then its parent, grandparent and so
    /// on, appending to `items` child first. It stops and returns what it has when a fetch fails
    /// for any reason other than a missing integration token, when no data comes back, or when the
    /// folder's name contains a GUID. Each step builds a new descriptor whose folder id is the
    /// parent id.
    /// </summary>
    private async Task<List<AutodeskItem>> GetPathAsync(StorageDescriptor storageDescriptor, List<AutodeskItem> items)
    {
        var id = AutodeskId.FromBase64(storageDescriptor.ItemId);
        ArgumentException.ThrowIfNullOrEmpty(id?.HubId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.FolderId);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectType);

        AutodeskItem? result;
        try
        {
            result = (await autodeskClient.GetFolder(id.ProjectsId, id.FolderId, storageDescriptor.AccessToken, AccountIntegrationType.Autodesk)).Data;
        }
        catch (Exception e) when (IntegrationTokenNotFoundException.Find(e) == null)
        {
            // Only failures that do not involve IntegrationTokenNotFoundException are absorbed; a
            // missing token propagates to the caller.
            return items;
        }

        // The folder with a GUID in its name is left out, so the path shows only the folders below
        // it.
        if (result == null || ContainsGuid(result.Attributes?.Name ?? string.Empty))
        {
            return items;
        }

        items.Add(result);
        id.FolderId = result.Relationships?.Parent?.Data?.Id;
        return await GetPathAsync(new StorageDescriptor(storageDescriptor.StorageId, storageDescriptor.StorageType, id.ToString(), storageDescriptor.AccessToken), items);
    }

    /// <summary>
    /// Searches the folder for versions whose display name contains a key derived from `fileName`,
    /// falling back to the full name when the key is blank. It prefers versions whose display name
    /// equals `fileName` exactly and returns the newest by creation time. Otherwise it returns the
    /// newest version of any match, which can belong to a different name that only contains the
    /// key. Returns null when the search finds nothing.
    /// </summary>
    private async Task<AutodeskItem?> FindLatestItemByName(AutodeskId id, string fileName, string token)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentException.ThrowIfNullOrEmpty(id.ProjectsId);
        ArgumentException.ThrowIfNullOrEmpty(id.FolderId);

        string containsKey = AutodeskHelper.BuildStableContainsKey(fileName);
        if (string.IsNullOrWhiteSpace(containsKey))
        {
            containsKey = fileName;
        }

        // Copies the shared filter and adds the name condition, so concurrent uploads never write
        // to the static dictionary.
        Dictionary<string, string> query = new(VersionSearchFilter)
        {
            ["filter[attributes.displayName]-contains"] = containsKey
        };

        var result = await autodeskClient.Search(id.ProjectsId, id.FolderId, query, token, AccountIntegrationType.Autodesk);
        if (result.Data is not List<AutodeskItem> items || items.Count == 0)
        {
            return null;
        }

        List<AutodeskItem> exactMatches = items
            .Where(x => x.MapType() == AutodeskItemType.Versions)
            .Where(i => string.Equals(i.Attributes.DisplayName, fileName, StringComparison.Ordinal))
            .ToList();

        if (exactMatches.Count > 0)
        {
            return exactMatches.MaxBy(i => i.Attributes.CreateTime);
        }

        // Reached only when nothing matches exactly; if no result maps to Versions, MaxBy returns
        // null.
        return items
            .Where(x => x.MapType() == AutodeskItemType.Versions)
            .MaxBy(i => i.Attributes.CreateTime);
    }

    /// <summary>
    /// Reports whether any 36-character window of `input` parses as a GUID, using a sliding span
    /// with no substring allocations. Example: "Plans" is false because it is too short, while a
    /// name that embeds a hyphenated GUID anywhere is true.
    /// </summary>
    private bool ContainsGuid(string input)
    {
        if (string.IsNullOrEmpty(input) || input.Length < 36)
        {
            return false;
        }

        var span = input.AsSpan();
        // The loop bound lets the last window end exactly at the final character; input of exactly
        // 36 characters is tested once.
        for (int i = 0; i <= span.Length - 36; i++)
        {
            if (Guid.TryParse(span.Slice(i, 36), out _))
            {
                return true;
            }
        }

        return false;
    }

    private Func<string, Task<TResult>> GetNextPageFunc<TResult>(string token)
    {
        return async nextLink =>
        {
            var uri = new Uri(nextLink);
            return await autodeskClient.GetContentsByNextLink<TResult>(uri.PathAndQuery.TrimStart('/'), token, AccountIntegrationType.Autodesk);
        };
    }

    /// <summary>
    /// The prefix is matched case-insensitively and removed once; a hub id without it is returned
    /// unchanged. A blank id throws.
    /// </summary>
    private string ToAccountId(string hubId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hubId, nameof(hubId));
        return !hubId.StartsWith(HubIdPrefix, StringComparison.OrdinalIgnoreCase) ? hubId : hubId[HubIdPrefix.Length..];
    }

    /// <summary>
    /// Adds the prefix only when it is missing, so calling this on an id that already has it does
    /// nothing. A blank id throws.
    /// </summary>
    private string ToProjectId(string projectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId, nameof(projectId));
        return projectId.StartsWith(HubIdPrefix, StringComparison.OrdinalIgnoreCase) ? projectId : $"{HubIdPrefix}{projectId}";
    }

    /// <summary>
    /// Groups active permissions into three lookups. USER permissions are keyed by Autodesk id,
    /// case-insensitively, and entries without an id are dropped. COMPANY and ROLE permissions are
    /// keyed by subject id. Other subject types are ignored, and a subject with several permission
    /// records keeps them all in one array.
    /// </summary>
    internal static PermissionIndexes BuildPermissionIndexes(IReadOnlyCollection<AutodeskPermission> activePermissions)
    {
        Dictionary<string, AutodeskPermission[]> directPermissionsByUserId = activePermissions
            .Where(x => x.SubjectType == AutodeskSubjectType.USER)
            .Where(x => !string.IsNullOrWhiteSpace(x.AutodeskId))
            .GroupBy(x => x.AutodeskId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        Dictionary<Guid, AutodeskPermission[]> permissionsByCompanyId = activePermissions
            .Where(x => x.SubjectType == AutodeskSubjectType.COMPANY)
            .GroupBy(x => x.SubjectId)
            .ToDictionary(group => group.Key, group => group.ToArray());

        Dictionary<Guid, AutodeskPermission[]> permissionsByRoleId = activePermissions
            .Where(x => x.SubjectType == AutodeskSubjectType.ROLE)
            .GroupBy(x => x.SubjectId)
            .ToDictionary(group => group.Key, group => group.ToArray());

        return new PermissionIndexes(directPermissionsByUserId, permissionsByCompanyId, permissionsByRoleId);
    }

    /// <summary>
    /// Keeps only the users whose own direct permissions include VIEW. Each entry takes the first
    /// non-blank email found among those permissions and the union of their rights.
    /// </summary>
    internal static Dictionary<string, AclIdentity> BuildDirectUserAclByUserId(IReadOnlyDictionary<string, AutodeskPermission[]> directPermissionsByUserId)
    {
        Dictionary<string, AclIdentity> aclByUserId = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string userId, AutodeskPermission[] permissions) in directPermissionsByUserId)
        {
            if (!HasViewPermission(permissions))
            {
                continue;
            }

            aclByUserId[userId] = CreateAclIdentity(userId, GetEmail(permissions), permissions);
        }

        return aclByUserId;
    }

    /// <summary>
    /// Builds one entry per project user with a non-blank Autodesk id whose merged direct, company
    /// and role permissions include VIEW. The email comes from the user record, falling back to the
    /// direct ACL entry's email. If several project users share an id (compared
    /// case-insensitively), the last one processed wins.
    /// </summary>
    internal static Dictionary<string, AclIdentity> BuildPermissionAclByUserId(IReadOnlyCollection<AutodeskUser> projectUsers,
        PermissionIndexes permissionIndexes,
        IReadOnlyDictionary<string, AclIdentity> directAclByUserId)
    {
        Dictionary<string, AclIdentity> aclByUserId = new(StringComparer.OrdinalIgnoreCase);

        foreach (AutodeskUser projectUser in projectUsers)
        {
            if (string.IsNullOrWhiteSpace(projectUser.AutodeskId))
            {
                continue;
            }

            IReadOnlyList<AutodeskPermission> effectivePermissions = GetEffectivePermissions(projectUser, permissionIndexes);
            if (effectivePermissions.Count == 0 || !HasViewPermission(effectivePermissions))
            {
                continue;
            }

            // The fallback works only for users who also have a direct VIEW entry; otherwise the
            // email can be null.
            string? email = !string.IsNullOrWhiteSpace(projectUser.Email)
                ? projectUser.Email
                : directAclByUserId.GetValueOrDefault(projectUser.AutodeskId)?.Email;
            aclByUserId[projectUser.AutodeskId] = CreateAclIdentity(projectUser.AutodeskId, email, effectivePermissions);
        }

        return aclByUserId;
    }

    /// <summary>
    /// Concatenates a user's direct permissions, its company's permissions and those of each of its
    /// roles. Records can repeat across sources; BuildAdditionalRights removes duplicate rights
    /// later. Example: a user with one direct record, a company with two and one role with one gets
    /// four records.
    /// </summary>
    internal static IReadOnlyList<AutodeskPermission> GetEffectivePermissions(AutodeskUser projectUser, PermissionIndexes permissionIndexes)
    {
        List<AutodeskPermission> permissions = [];

        if (permissionIndexes.DirectPermissionsByUserId.TryGetValue(projectUser.AutodeskId, out AutodeskPermission[]? directPermissions))
        {
            permissions.AddRange(directPermissions);
        }

        if (projectUser.CompanyId.HasValue &&
            permissionIndexes.PermissionsByCompanyId.TryGetValue(projectUser.CompanyId.Value, out AutodeskPermission[]? companyPermissions))
        {
            permissions.AddRange(companyPermissions);
        }

        // Returns early when the user has no roles; `RoleIds` itself must not be null.
        if (projectUser.RoleIds.Count == 0)
        {
            return permissions;
        }

        foreach (Guid roleId in projectUser.RoleIds)
        {
            if (permissionIndexes.PermissionsByRoleId.TryGetValue(roleId, out AutodeskPermission[]? rolePermissions))
            {
                permissions.AddRange(rolePermissions);
            }
        }

        return permissions;
    }

    /// <summary>
    /// True as soon as any record lists VIEW either as an action or as an inherited action; an
    /// empty list gives false.
    /// </summary>
    internal static bool HasViewPermission(IReadOnlyList<AutodeskPermission> permissions)
    {
        foreach (AutodeskPermission permission in permissions)
        {
            if (permission.Actions.Contains(AutodeskPermissionAction.VIEW) ||
                permission.InheritActions.Contains(AutodeskPermissionAction.VIEW))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds an identity from the user id, the email and the merged rights, with null as the
    /// second constructor argument.
    /// </summary>
    internal static AclIdentity CreateAclIdentity(string? userId, string? email, IReadOnlyList<AutodeskPermission> permissions)
    {
        List<string> additionalRights = BuildAdditionalRights(permissions);
        return new AclIdentity(userId, null, email, additionalRights);
    }

    /// <summary>
    /// Collects the display names of all actions and inherited actions across the records, with
    /// duplicates removed case-insensitively. Example: two records that both grant VIEW produce
    /// that right once.
    /// </summary>
    internal static List<string> BuildAdditionalRights(IReadOnlyList<AutodeskPermission> permissions)
    {
        HashSet<string> rights = new(StringComparer.OrdinalIgnoreCase);

        foreach (AutodeskPermission permission in permissions)
        {
            foreach (AutodeskPermissionAction action in permission.Actions)
            {
                rights.Add(action.ToDisplayName());
            }

            foreach (AutodeskPermissionAction inheritAction in permission.InheritActions)
            {
                rights.Add(inheritAction.ToDisplayName());
            }
        }

        return rights.ToList();
    }

    /// <summary>
    /// Returns the first non-blank email in record order, or null if none has one.
    /// </summary>
    internal static string? GetEmail(IReadOnlyList<AutodeskPermission> permissions)
    {
        foreach (AutodeskPermission permission in permissions)
        {
            if (!string.IsNullOrWhiteSpace(permission.Email))
            {
                return permission.Email;
            }
        }

        return null;
    }

    /// <summary>
    /// Appends an identity built from the integration profile id alone. The ACL methods call this
    /// on every path that returns a result.
    /// </summary>
    internal static void AddAccountIntegrationProfile(AclResult aclResult, string integrationProfileId)
    {
        aclResult.Add(new AclIdentity(integrationProfileId));
    }
}
