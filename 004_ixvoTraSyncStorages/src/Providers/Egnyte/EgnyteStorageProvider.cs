/*
 * Adapts Egnyte's file service to the storage-provider interface: it lists folders, resolves and
 * creates folder paths, uploads and downloads files, creates shared links, and works out which
 * users can see a folder. Every call goes through the injected IEgnyteClient, passing the
 * descriptor's access token and ServiceEndpoint. Item identity is an EgnyteItemId (folder id plus
 * path) carried base64-encoded in StorageDescriptor.ItemId; CreateItem produces it and the other
 * methods decode it to pick the folder id or the path to send. Most public methods turn HTTP 403
 * and 404 into null or empty results, and log and rethrow other failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Extensions;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.Egnyte.Permissions;
using AccountIntegrationType = ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType;

namespace ixvoTra.Sync.Storages.Providers.Egnyte;

public class EgnyteStorageProvider : IEgnyteStorageProvider
{
    /// <summary>
    /// Egnyte reports this group by name in folder permissions, and it is not resolved through the
    /// group list. Instead it is expanded to every passed user whose UserType is Admin.
    /// </summary>
    private const string EgnyteAdminGroupName = "All Administrators";

    private readonly ILogger<EgnyteStorageProvider> _logger;
    private readonly IEgnyteClient _egnyteClient;

    public EgnyteStorageProvider(ILogger<EgnyteStorageProvider> logger,
        IEgnyteClient egnyteClient)
    {
        _logger = logger;
        _egnyteClient = egnyteClient;
    }

    /// <summary>
    /// Lazy async iterator, so the ServiceEndpoint check and the request run only when the caller
    /// starts enumerating, not when it calls the method. Folders are yielded before files, and
    /// files only when onlyFolders is false. A 403 or 404 from GetItems yields an empty sequence
    /// instead of an error.
    /// </summary>
    public async IAsyncEnumerable<StorageItemEntry> EnumerateItems(StorageDescriptor storageDescriptor,
        bool onlyFolders = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDescriptor.ServiceEndpoint,
            nameof(storageDescriptor.ServiceEndpoint));

        var egnyteItem = await GetItems(storageDescriptor);

        if (egnyteItem is null) yield break;

        foreach (var item in egnyteItem.Folders)
        {
            cancellationToken.ThrowIfCancellationRequested();

            yield return CreateItem(item, storageDescriptor.ServiceEndpoint);
        }

        // Cancellation is checked only in the folder loop. The file loop yields items already in
        // memory.
        if (onlyFolders) yield break;

        foreach (var file in egnyteItem.Files)
        {
            yield return CreateItem(file, storageDescriptor.ServiceEndpoint);
        }
    }

    /// <summary>
    /// Looks a folder up by the FolderId stored in the encoded ItemId. It returns null when Egnyte
    /// answers 403 or 404. A missing endpoint or folder id throws, and that exception passes
    /// through the general catch, so it is logged and rethrown.
    /// </summary>
    public async Task<StorageItemEntry?> GetFolder(StorageDescriptor storageDescriptor)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);
            // FromBase64 may give null, so the null-conditional makes both a null id and an empty
            // FolderId fail here, before any request.
            ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.FolderId);

            var item = await _egnyteClient.GetFolderById(egnyteItemId.FolderId, storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            return CreateItem(item, storageDescriptor.ServiceEndpoint);
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get folder. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetFolder));
            throw;
        }
    }

    /// <summary>
    /// Downloads a file by the path in its encoded ItemId and buffers the whole body in memory. The
    /// caller owns the returned MemoryStream, and the network stream is disposed here. It returns
    /// null on 403 or 404. Cancellation is rethrown without a warning.
    /// </summary>
    public async Task<Stream?> DownloadMessageContent(StorageDescriptor storageDescriptor,
        CancellationToken cancellationToken = default)
    {
        try
        {
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ItemId, nameof(storageDescriptor.ItemId));

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.Path);

            // Each segment is escaped separately so the slashes stay separators. For example,
            // "/Shared/My Docs/a.eml" becomes "Shared/My Docs/a.eml" with the space escaped as
            // %20, and the leading slash is dropped by RemoveEmptyEntries.
            var path = string.Join("/", egnyteItemId.Path
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));

            var memoryStream = new MemoryStream();
            await using var contentStream = await _egnyteClient.DownloadContent(path,
                storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            await contentStream.CopyToAsync(memoryStream, cancellationToken);
            return memoryStream;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to download message content. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(DownloadMessageContent));
            throw;
        }
    }

    /// <summary>
    /// Asks Egnyte to create a file link for the item's path and returns the URL of the first link
    /// in the reply. The path goes in the JSON body unescaped, unlike the URL paths built
    /// elsewhere. 403 and 404 give null.
    /// </summary>
    public async Task<string?> GetMessageDownloadUrl(StorageDescriptor storageDescriptor)
    {
        try
        {
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ItemId,
                nameof(storageDescriptor.ItemId));

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.Path);

            var content = JsonContent.Create(new
            {
                path = egnyteItemId.Path,
                type = "file",
                accessibility = "anyone",
                notify = true,
                suppress_emails = "NONE",
                expiry_date = 1
            });

            var link = (await _egnyteClient.CreateLink(content, storageDescriptor.AccessToken,
                    storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte))
                .Links
                .FirstOrDefault();
            
            // An empty link list or a blank URL throws here. The general catch below then logs it
            // and rethrows, so callers see an exception, not null.
            return !string.IsNullOrWhiteSpace(link?.Url)
                ? link.Url
                : throw new ArgumentException($"{nameof(link.Url)} cannot be null or empty. Egnyte did not return a download link URL.");
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get message download url. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetMessageDownloadUrl));
            throw;
        }
    }

    /// <summary>
    /// Uploads into the folder named by the encoded ItemId and returns an entry built locally,
    /// without reading the item back from Egnyte. It returns null when the target is a root folder,
    /// which GetUploadPath refuses. Unlike most methods here, 403 and 404 are logged and rethrown,
    /// not swallowed.
    /// </summary>
    public async Task<StorageItemEntry?> UploadFileAsync(StorageDescriptor storageDescriptor, Stream stream,
        string name, CancellationToken cancellationToken)
    {
        try
        {
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ItemId,
                nameof(storageDescriptor.ItemId));

            var path = GetUploadPath(storageDescriptor.ItemId, name, storageDescriptor.StorageId);

            if (path is null) return null;

            // The source is copied into memory and rewound, so the upload always starts at offset
            // 0 even if the caller's stream was read from or cannot seek.
            await using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream, cancellationToken);
            memoryStream.Seek(0, SeekOrigin.Begin);

            await _egnyteClient.UploadFile(path, new StreamContent(memoryStream), storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);

            // The new id reuses the parent's FolderId and appends the raw name to the parent's
            // unescaped path. The timestamp is the local UTC time, not a value from the service.
            var id = new EgnyteItemId
            {
                FolderId = egnyteItemId?.FolderId, Path = egnyteItemId?.Path + '/' + name
            }.ToString();

            return new StorageItemEntry(id, name, false, DateTime.UtcNow.Ticks);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            _logger.Warning(
                $"Failed to upload file \"{name}\". StatusCode: \"{e.StatusCode}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(UploadFileAsync));
            throw;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to upload the \"{name}\" file. StorageId: \"{storageDescriptor.StorageId}\", start searching from ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(UploadFileAsync));
            throw;
        }
    }

    /// <summary>
    /// Walks a relative path one folder at a time from storageDescriptor.ItemId and returns the
    /// matching folder entries in order. For example, "A/b/C" gives entries for A, then b inside A,
    /// then C inside b. With createIfNotExists, missing folders are created as it goes. Without it,
    /// the first missing segment makes the whole result empty, not partial. A 403 or 404 anywhere
    /// also gives an empty list.
    /// </summary>
    public async Task<List<StorageItemEntry>> FindPathSegments(StorageDescriptor storageDescriptor, string path,
        bool createIfNotExists = false, CancellationToken cancellationToken = default)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));

            var folders = PathHelper.GetPathSegments(path);
            var pathSegmentsEntries = new List<StorageItemEntry>();

            var searchedFolderId = storageDescriptor.ItemId;

            // Blank segments, such as those from doubled separators, are skipped rather than
            // matched or created.
            foreach (var folderName in folders.Where(folderName => !string.IsNullOrWhiteSpace(folderName)))
            {
                cancellationToken.ThrowIfCancellationRequested();

                StorageItemEntry? searchedFolderEntry = null;
                var folderDescriptor = storageDescriptor.WithItemId(searchedFolderId);

                // Only folders are listed, because onlyFolders defaults to true. The first
                // case-insensitive name match wins, and its id becomes the parent for the next
                // segment.
                await foreach (var itemEntry in EnumerateItems(folderDescriptor, cancellationToken: cancellationToken))
                {
                    if (!itemEntry.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase)) continue;

                    searchedFolderId = itemEntry.ItemId;
                    searchedFolderEntry = itemEntry;
                    break;
                }

                if (searchedFolderEntry is null)
                {
                    if (!createIfNotExists)
                        return [];
                    // searchedFolderId still holds the parent here, because no match replaced it,
                    // so the new folder is created under the current parent.
                    var createdFolderEntry =
                        await CreateFolder(folderDescriptor.WithItemId(searchedFolderId), folderName);
                    searchedFolderId = createdFolderEntry.ItemId;
                    searchedFolderEntry = createdFolderEntry;
                }

                pathSegmentsEntries.Add(searchedFolderEntry);

                searchedFolderEntry = null;
            }

            return pathSegmentsEntries;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return [];
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to find path segments. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(FindPathSegments));
            throw;
        }
    }

    /// <summary>
    /// Returns the item's path in backslash form without the leading slash, for example
    /// "/Shared/Docs" gives "Shared\Docs". With an ItemId, the path comes from the decoded id
    /// without a request. Without one, it comes from the root listing. There is no catch here, so
    /// errors from GetItems other than 403 or 404 reach the caller after GetItems has logged them.
    /// </summary>
    public async Task<string?> GetPathAsync(StorageDescriptor storageDescriptor)
    {
        string? path;

        if (!string.IsNullOrEmpty(storageDescriptor.ItemId))
        {
            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);

            if (string.IsNullOrEmpty(egnyteItemId?.Path))
            {
                _logger.Warning(
                    $"Failed to get path. \"{nameof(egnyteItemId.Path)}\" cannot be null or empty. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                    nameof(GetPathAsync));
                return null;
            }

            path = egnyteItemId.Path;
        }
        else
        {
            var egnyteItem =
                await GetItems(storageDescriptor);

            if (egnyteItem is null)
            {
                _logger.Warning(
                    $"Failed to get path. Item not found. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                    nameof(GetPathAsync));
                return null;
            }

            path = egnyteItem.Path;
        }

        return path?.TrimStart('/').Replace('/', '\\');
    }

    /// <summary>
    /// Returns every user reported by the client, or an empty list on 403 or 404. A missing
    /// endpoint throws inside the try, so it is logged by the general catch and then rethrown.
    /// </summary>
    public async Task<List<EgnyteUser>> GetUsers(StorageDescriptor storageDescriptor)
    {
        try
        {
            if (string.IsNullOrEmpty(storageDescriptor.ServiceEndpoint))
            {
                throw new ArgumentException(
                    $"\"{nameof(storageDescriptor.ServiceEndpoint)}\" cannot be null or empty for Egnyte. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            }

            var requestResult = await _egnyteClient.GetUsers(storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            return requestResult.Resources.ToList();
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return [];
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get users. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetUsers));
            throw;
        }
    }

    /// <summary>
    /// Same contract as GetUsers, but for groups: empty on 403 or 404, and other failures logged
    /// and rethrown.
    /// </summary>
    public async Task<List<EgnyteGroup>> GetGroups(StorageDescriptor storageDescriptor)
    {
        try
        {
            if (string.IsNullOrEmpty(storageDescriptor.ServiceEndpoint))
            {
                throw new ArgumentException(
                    $"\"{nameof(storageDescriptor.ServiceEndpoint)}\" cannot be null or empty for Egnyte. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");
            }

            var requestResult = await _egnyteClient.GetGroups(storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            return requestResult.Resources.ToList();
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return [];
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get groups. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetGroups));
            throw;
        }
    }

    /// <summary>
    /// Builds the access list for the item's folder from Egnyte's permission map, resolving named
    /// users and group members against the passed users and groups. Each matching user gets one
    /// identity carrying their permissions, with duplicates removed. A root-level path, or a 403 or
    /// 404, gives a single identity for integrationProfileId instead. Any other failure is logged
    /// and rethrown.
    /// </summary>
    public async Task<AclResult> GetUsersWithViewPermissionAsync(IReadOnlyList<EgnyteUser> users,
        IReadOnlyList<EgnyteGroup> groups, StorageDescriptor storageDescriptor, string integrationProfileId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(integrationProfileId))
        {
            _logger.Warning("Failed to get users with view permission. integrationProfileId is null or empty.",
                nameof(GetUsersWithViewPermissionAsync));
            throw new ArgumentException(nameof(integrationProfileId));
        }

        var aclResult = new AclResult();
        // Keyed by the user's Id text, so a user reached both directly and through one or more
        // groups appears once. The set collapses repeated permissions.
        var permissionsByUserId =
            new Dictionary<string, (EgnyteUser User, HashSet<EgnyteEffectivePermissions> Permissions)>(
                StringComparer.OrdinalIgnoreCase);

        try
        {
            ArgumentException.ThrowIfNullOrEmpty(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.Path, nameof(storageDescriptor.ItemId));

            // Emoji are stripped before escaping. The same transformation is used for upload and
            // folder-creation paths.
            var pathSegments = egnyteItemId.Path
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(RemoveEmoji)
                .Select(Uri.EscapeDataString)
                .ToArray();

            // Zero or one segment, for example "/Shared", is a root folder. The fallback identity
            // without permissions is returned without asking Egnyte.
            if (pathSegments.Length <= 1)
            {
                aclResult.Add(new AclIdentity(integrationProfileId, null, null, null));
                return aclResult;
            }

            var pathNoLeadingOrTrailingSlashes = string.Join("/", pathSegments);

            var permissions = await _egnyteClient.GetPermissions(pathNoLeadingOrTrailingSlashes,
                storageDescriptor.AccessToken, storageDescriptor.ServiceEndpoint,
                AccountIntegrationType.Egnyte);

            // ToDictionary throws on two usernames that differ only by case. That failure goes to
            // the general catch and is rethrown.
            var usersByName = users
                .Where(u => !string.IsNullOrWhiteSpace(u.UserName))
                .ToDictionary(u => u.UserName!, StringComparer.OrdinalIgnoreCase);

            var groupsByName = groups
                .Where(g => !string.IsNullOrWhiteSpace(g.DisplayName))
                .ToDictionary(g => g.DisplayName!, StringComparer.OrdinalIgnoreCase);

            if (permissions.UserPermissions is not null)
            {
                foreach (var (userName, effectivePermissions) in permissions.UserPermissions)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (string.IsNullOrWhiteSpace(userName) || !usersByName.TryGetValue(userName, out var user))
                    {
                        continue;
                    }

                    AddUserPermission(user, effectivePermissions);
                }
            }

            if (permissions.GroupPermissions is not null)
            {
                foreach (var (groupName, effectivePermissions) in permissions.GroupPermissions)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (string.IsNullOrWhiteSpace(groupName))
                    {
                        continue;
                    }

                    if (string.Equals(groupName, EgnyteAdminGroupName, StringComparison.OrdinalIgnoreCase))
                    {
                        // This loop filters the full users list, not usersByName, so admins are
                        // added even when their UserName is blank.
                        foreach (var admin in users.Where(u => u.UserType == EgnyteUserType.Admin))
                        {
                            AddUserPermission(admin, effectivePermissions);
                        }

                        continue;
                    }

                    if (!groupsByName.TryGetValue(groupName, out var group))
                    {
                        continue;
                    }

                    // One extra request per matched group to read its members, so the cost grows
                    // with the number of groups on the folder.
                    var groupInfo = await _egnyteClient.GetGroup(group.Id, storageDescriptor.AccessToken,
                        storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

                    if (groupInfo.Members is null)
                    {
                        continue;
                    }

                    foreach (var member in groupInfo.Members)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var memberUserName = member.UserName;
                        if (string.IsNullOrWhiteSpace(memberUserName) ||
                            !usersByName.TryGetValue(memberUserName, out var memberUser))
                        {
                            continue;
                        }

                        AddUserPermission(memberUser, effectivePermissions);
                    }
                }
            }

            foreach (var (user, userPermissions) in permissionsByUserId.Values)
            {
                // Permissions are ordered by descending enum value before being turned into
                // display names, so the list order follows the enum, not the API reply.
                var permissionNames = userPermissions
                    .OrderByDescending(permission => permission)
                    .Select(permission => permission.ToDisplayName())
                    .ToList();

                aclResult.Add(new AclIdentity(user.Id.ToString(), null, user.Email, permissionNames));
            }

            return aclResult;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // The error is recorded and the fallback identity is returned, so callers get a result
            // even without access to the permissions.
            aclResult.AddError("Failed to get users with view permission. " + e.Message);
            aclResult.Add(new AclIdentity(integrationProfileId, null, null, null));
            return aclResult;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get users with view permission. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetUsersWithViewPermissionAsync));
            throw;
        }

        // Local function that shares permissionsByUserId with the loops above. It creates the
        // user's entry on first sight, and later calls only add to that entry's set.
        void AddUserPermission(EgnyteUser user, EgnyteEffectivePermissions permission)
        {
            var userId = user.Id.ToString();

            if (!permissionsByUserId.TryGetValue(userId, out var entry))
            {
                entry = (user, new HashSet<EgnyteEffectivePermissions>());
                permissionsByUserId[userId] = entry;
            }

            entry.Permissions.Add(permission);
        }
    }

    /// <summary>
    /// Fetches users and groups first, which is two requests, then computes the access list. If
    /// either fetch hits 403 or 404, it gives an empty list, and no names will resolve against it.
    /// </summary>
    public async Task<AclResult> GetUsersWithViewPermissionAsync(StorageDescriptor storageDescriptor,
        string integrationProfileId, CancellationToken cancellationToken = default)
    {
        var users = await GetUsers(storageDescriptor);
        var groups = await GetGroups(storageDescriptor);

        return await GetUsersWithViewPermissionAsync(users, groups, storageDescriptor, integrationProfileId,
            cancellationToken);
    }

    /// <summary>
    /// Returns the contents of the descriptor's folder. An empty ItemId, or an id without a
    /// FolderId, falls back to the client's root listing. 403 and 404 give null, and other failures
    /// are logged and rethrown.
    /// </summary>
    private async Task<EgnyteItem?> GetItems(StorageDescriptor storageDescriptor)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));

            // When the ItemId is not saved yet
            if (string.IsNullOrEmpty(storageDescriptor.ItemId))
            {
                return await _egnyteClient.GetItems(storageDescriptor.AccessToken,
                    storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);
            }

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);

            if (string.IsNullOrEmpty(egnyteItemId?.FolderId))
            {
                return await _egnyteClient.GetItems(storageDescriptor.AccessToken,
                    storageDescriptor.ServiceEndpoint,
                    AccountIntegrationType.Egnyte);
            }

            return await _egnyteClient.GetFolderById(egnyteItemId.FolderId, storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);
        }
        catch (Refit.ApiException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to get item. StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(GetItems));
            throw;
        }
    }

    /// <summary>
    /// Builds the escaped upload URL path, or returns null for a root folder. For example, path
    /// "/Shared/Projects" and name "report 1.pdf" give "Shared/Projects/report%201.pdf".
    /// </summary>
    private string? GetUploadPath(string itemId, string name, Guid storageId)
    {
        var egnyteItemId = EgnyteItemId.FromBase64(itemId);
        ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.Path);

        var pathSegments = egnyteItemId.Path
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(RemoveEmoji)
            .Select(Uri.EscapeDataString)
            .ToArray();

        // Uri.EscapeDataString has already turned any backslash inside a segment into %5C, so the
        // later Replace only rewrites the separators that Path.Combine added.
        var path = Path.Combine(pathSegments);
        if (pathSegments.Length <= 1)
        {
            _logger.Warning(
                $"Uploading to the Egnyte root folders is not possible. Path: \"{egnyteItemId.Path}\", StorageId: \"{storageId}\", ItemId: \"{itemId}\"",
                nameof(GetUploadPath));
            return null;
        }

        // Path.Combine uses the OS separator, so backslashes are turned into the forward slashes
        // the API path needs. Emoji are removed before escaping, as in the permission look-up.
        return Path.Combine(path, Uri.EscapeDataString(RemoveEmoji(name))).Replace('\\', '/');
    }

    /// <summary>
    /// Creates folderName under the folder whose path is in the encoded ItemId, and returns the
    /// entry Egnyte sends back. Every failure, 403 and 404 included, is logged and rethrown.
    /// FindPathSegments then maps 403 and 404 to an empty list.
    /// </summary>
    private async Task<StorageItemEntry> CreateFolder(StorageDescriptor storageDescriptor, string folderName)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(storageDescriptor.ServiceEndpoint,
                nameof(storageDescriptor.ServiceEndpoint));

            var egnyteItemId = EgnyteItemId.FromBase64(storageDescriptor.ItemId);
            ArgumentException.ThrowIfNullOrEmpty(egnyteItemId?.Path);

            // Same path building as GetUploadPath, without the root check. For example,
            // "/Shared/A" plus "New" gives "Shared/A/New".
            var path = Path.Combine(
                Path.Combine(egnyteItemId.Path
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(RemoveEmoji)
                    .Select(Uri.EscapeDataString)
                    .ToArray()), Uri.EscapeDataString(RemoveEmoji(folderName))).Replace('\\', '/');

            var content = JsonContent.Create(new
            {
                action = "add_folder"
            });

            var item = await _egnyteClient.CreateFolder(path, content, storageDescriptor.AccessToken,
                storageDescriptor.ServiceEndpoint, AccountIntegrationType.Egnyte);

            return CreateItem(item, storageDescriptor.ServiceEndpoint);
        }
        catch (Exception)
        {
            _logger.Warning(
                $"Failed to create folder \"{folderName}\". StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"",
                nameof(CreateFolder));
            throw;
        }
    }

    /// <summary>
    /// Removes every code point that IsEmoji matches and keeps all others. Working on runes treats
    /// a surrogate pair as one code point, and an ill-formed surrogate comes out as the replacement
    /// character.
    /// </summary>
    private string RemoveEmoji(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        var sb = new StringBuilder(input.Length);
        foreach (var rune in input.EnumerateRunes().Where(rune => !IsEmoji(rune)))
        {
            sb.Append(rune);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The ranges are inclusive.
    /// </summary>
    private bool IsEmoji(Rune rune)
    {
        var value = rune.Value;
        // Miscellaneous Symbols
        // Dingbats
        if (value is >= 9728 and <= 9983 or >= 0x2700 and <= 0x27BF) return true;

        // Miscellaneous Symbols and Pictographs
        // Supplemental Symbols and Pictographs
        if (value is >= 0x1F300 and <= 0x1F5FF or >= 0x1F900 and <= 0x1F9FF) return true;

        // Emoticons
        if (value is >= 0x1F600 and <= 0x1F64F) return true;

        // Transport and Map Symbols
        // Symbols and Pictographs Extended-A
        if (value is >= 0x1F680 and <= 0x1F6FF or >= 0x1FA70 and <= 0x1FAFF) return true;

        // Regional Indicator Symbols
        if (value is >= 0x1F1E6 and <= 0x1F1FF) return true;

        return false;
    }

    /// <summary>
    /// Converts an API item into a storage entry. The ItemId is the encoded FolderId and Path pair
    /// that the other methods decode. The local path uses backslashes without the leading slash,
    /// and the web URL points into the Egnyte web app at the item's path. IsReadOnly comes from the
    /// EgnyteItemId.
    /// </summary>
    private StorageItemEntry CreateItem(EgnyteItem egnyteItem, string serviceEndpoint)
    {
        var egnyteItemId = new EgnyteItemId(egnyteItem.FolderId, egnyteItem.Path);

        var path = egnyteItem.Path.TrimStart('/').Replace('/', '\\');
        var webPath = $"app/index.do#storage/files/1/{egnyteItem.Path}";
        var webUrl = new Uri(Path.Combine(serviceEndpoint, webPath)).ToString();
        return new StorageItemEntry(egnyteItemId.ToString(), egnyteItem.Name, egnyteItem.IsFolder, egnyteItem.Uploaded)
        {
            WebUrl = webUrl,
            Path = path,
            IsReadOnly = egnyteItemId.IsReadOnly
        };
    }
}
