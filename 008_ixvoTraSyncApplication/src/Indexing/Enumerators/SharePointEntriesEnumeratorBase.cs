/*
 * Turns a SharePoint storage into a lazy async stream of folder and message index records for one
 * scan. RecursiveEnumerate checks the endpoint and builds a shared context of path validators. It
 * then loads the root item. For the whole-tenant root it walks every site; for any other root it
 * enumerates beneath that site or folder. Both routes end in EnumerateAndFilterDrivesItems. That
 * method streams drive items through a depth predicate and IndexFilter, resolves view ACLs through
 * a shared cache plus a small per-call LRU, and hands each entry to the inherited CreateIndex.
 * EnumeratePathSegments resolves target path patterns to concrete folders, and subclasses may
 * override how the enumeration base URL is chosen.
 */
using System.Runtime.CompilerServices;
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using Microsoft.Extensions.Logging;
using static ixvoTra.Sync.Storages.Providers.SharePoint.SharePointTypeItem;
using IndexFilter = ixvoTra.Sync.Application.Indexing.Enumerators.Filters.SharePointEntryFilter;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

/// <summary>
/// Abstract base that supplies IEntriesEnumerator&lt;BaseIndex&gt; through RecursiveEnumerate and
/// relies on the inherited CloudEntriesEnumerator for index creation and folder-depth rules.
/// </summary>
abstract class SharePointEntriesEnumeratorBase(
    ILogger logger,
    ILogger<CloudEntriesEnumerator> cloudEntriesLogger,
    ILogger<EntriesEnumerator> entriesLogger,
    IFileParserFactory<MessageIndex> messageFileParserFactory,
    ISearcherFactory searcherFactory,
    ISharePointStorageProvider sharePointStorageProvider)
    : CloudEntriesEnumerator
    (cloudEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory, sharePointStorageProvider)
    , IEntriesEnumerator<BaseIndex>
{
    /// <summary>
    /// Size limit of the per-call LRU that holds parent-folder ACLs for files: when an eleventh
    /// distinct parent is added, the least recently used one is evicted.
    /// </summary>
    private const int FolderAclCacheCapacity = 10;

    private readonly ILogger                     _logger                     = logger;
    /// <summary>
    /// Typed provider through which every site, item, path-segment and ACL lookup in this class is
    /// made.
    /// </summary>
    private readonly ISharePointStorageProvider  _sharePointStorageProvider  = sharePointStorageProvider;

    /// <summary>
    /// Being an async iterator, nothing here runs until the caller starts iterating, so the
    /// endpoint check throws on the first MoveNextAsync rather than at call time; the token is
    /// linked with any token given to WithCancellation.
    /// </summary>
    public async IAsyncEnumerable<BaseIndex> RecursiveEnumerate(StorageScanOptions                scanOptions,
                                                                IReadOnlyList<string>             emailFolderPaths,
                                                                [EnumeratorCancellation]CancellationToken cancellationToken = default)
    {
        var storageId = scanOptions.StorageId;

        // A null, empty or whitespace endpoint is logged with the storage id before the exception
        // is thrown.
        if (string.IsNullOrWhiteSpace(scanOptions.ServiceEndpoint))
        {
            _logger.Warning($"{nameof(StorageScanOptions.ServiceEndpoint)} cannot be null or white space for SharePoint. StorageId: {storageId}");

            throw new ArgumentException($"\"{nameof(StorageScanOptions.ServiceEndpoint)}\" cannot be null or white space.");
        }

        _logger.Info($"User paths count: {emailFolderPaths.Count}. StorageId: {storageId}");

        // Validators are built once per run and reused for every site and drive visited below.
        var context = CreateEnumerateContext(scanOptions.ScanMode, scanOptions.Path, emailFolderPaths, cancellationToken);

        // The root descriptor carries RootFolderId as its item id; every later descriptor is
        // derived from it with WithItemId, so storage id, type and endpoint stay the same
        // throughout.
        var rootDescriptor = new StorageDescriptor(
            storageId,
            scanOptions.StorageType,
            scanOptions.RootFolderId,
            null,
            scanOptions.ServiceEndpoint);

        await foreach (var index in EnumerateItems(scanOptions, rootDescriptor, context, cancellationToken))
        {
            yield return index;
        }
    }

    private async IAsyncEnumerable<BaseIndex> EnumerateItems(StorageScanOptions scanOptions,
                                                             StorageDescriptor   rootDescriptor,
                                                             EnumerateContext    enumerateContext,
                                                             [EnumeratorCancellation]CancellationToken cancellationToken = default)
    {
        // The parsed id is treated as possibly null below: the root-marker pattern then fails and
        // the read-only flag falls back to false.
        var rootItemId = SharePointItemId.FromString(rootDescriptor.ItemId);

        var rootItem = await _sharePointStorageProvider.GetItem(rootDescriptor);

        // Throws when the root item cannot be loaded or has no web URL, which is what makes the
        // null-forgiving access on the next line hold.
        ArgumentException.ThrowIfNullOrEmpty(rootItem?.WebUrl);

        var rootWebUrl = rootItem!.WebUrl;

        // Only evaluate root if root can be a folder instead of a site.
        if (scanOptions is {
            IsPathScoped: true,
            IsStorageRoot: false,
            ScanMode: ScanMode.Folders,
        })
        {
            // The root folder's ACL is fetched directly, without the shared ACL cache used during
            // drive enumeration.
            var rootAcl = await _sharePointStorageProvider.GetUsersWithViewPermissionAsync(
                rootDescriptor, scanOptions.IntegrationProfileId, cancellationToken);

            // No creation time is fetched for the root, so 0 is passed; the read-only flag comes
            // from the parsed item id.
            var rootFolderEntry = new StorageFolderEntry(
                scanOptions.Path,
                0,
                rootDescriptor.ItemId,
                rootWebUrl,
                rootAcl.IdentityIds.ToList(),
                rootItemId?.IsReadOnly ?? false);

            // The inherited CreateFolderIndex may return null, in which case no root record is
            // emitted.
            var rootIndex = CreateFolderIndex(rootFolderEntry, scanOptions);

            if (rootIndex is not null)
            {
                yield return rootIndex;
            }
        }

        // Only an id whose domain and id are both "root" and whose type is Folder takes the
        // all-sites route; a drive or a nested folder id goes to EnumerateChildSiteOrFolderItems.
        if (rootItemId is
            {
                Domain: "root",
                Id: "root",
                Type: Folder,
            })
        {
            // If the enumeration starts at the "root", that means that we should enumerate all existing sites of SharePoint
            // In another cases the enumeration starts from a specific path (operation, program, drive, folder)
            await foreach (var siteOrFolderItemIndex in EnumerateRootSiteItems(
                               scanOptions, enumerateContext, rootDescriptor, cancellationToken))
            {
                yield return siteOrFolderItemIndex;
            }
        }
        else
        {
            await foreach (var siteOrFolderItemIndex in EnumerateChildSiteOrFolderItems(
                               scanOptions, enumerateContext, rootDescriptor, rootWebUrl, cancellationToken))
            {
                yield return siteOrFolderItemIndex;
            }
        }
    }

    /// <summary>
    /// Walks every site returned for the root descriptor. Each site gets its own descriptor, web
    /// URL and base path, and the site's drives are then enumerated under that path.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateRootSiteItems(StorageScanOptions scanOptions,
                                                                     EnumerateContext   context,
                                                                     StorageDescriptor   rootDescriptor,
                                                                     [EnumeratorCancellation]CancellationToken cancellationToken)
    {
        var storageId = scanOptions.StorageId;

        await foreach (var site in _sharePointStorageProvider.EnumerateSites(rootDescriptor, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var siteDescriptor = rootDescriptor.WithItemId(site.ItemId);
            // Sites whose item yields no web URL are skipped without logging.
            var siteWebUrl = await GetSiteWebUrl(siteDescriptor);

            if (string.IsNullOrEmpty(siteWebUrl))
            {
                continue;
            }

            // A site's records are placed under parentPath/siteName, unless the site name equals
            // the parent path; for example, site "Sales" with parent path "Sales" keeps "Sales" as
            // is.
            var baseDirectoryPath = GetSiteDirectoryPath(site.Name, context.ParentPath);

            // If the site is selected as a target (this occurs when the target folder path is "/{siteName}")
            if (scanOptions.ScanMode is ScanMode.Folders && context.EmailFolderNamePatterns.Count > 0)
            {
                // Set as soon as at least one folder matching a target pattern is found under this
                // site.
                var siteIsBeingQueried = false;
                await foreach (var targetFolderIndex in EnumeratePathSegments(
                                   scanOptions, siteDescriptor, context.EmailFolderNamePatterns, baseDirectoryPath, siteWebUrl, cancellationToken))
                {
                    siteIsBeingQueried = true;

                    // At this point, the target path is a FolderIndex since the index can only be FolderIndex or MessageIndex
                    // The requirement for a path to be a MessageIndex, which requires to be a childIndex of a parent FolderIndex is never met due to start the evaluation from the site
                    yield return targetFolderIndex;
                }
                // If the evaluation was made, it means that the provided site is targeted by the provided path (not only the destination folder)
                if (!siteIsBeingQueried)
                {
                    // In Folders mode with target patterns, a site with no matching folders is
                    // dropped entirely, including its drives and its own site record.
                    continue;
                }

                // The site record is emitted after its matching folders. It is always marked
                // read-only and uses the site's own creation time and URL.
                var siteAcl = await _sharePointStorageProvider.GetUsersWithViewPermissionAsync(
                    siteDescriptor, scanOptions.IntegrationProfileId, cancellationToken);

                var siteEntry = new StorageFolderEntry(
                    GetSiteDirectoryPath(site.Name, context.ParentPath),
                    site.CreatedAt,
                    site.ItemId,
                    site.WebUrl,
                    siteAcl.IdentityIds.ToList(),
                    true);

                var siteIndex = CreateFolderIndex(siteEntry, scanOptions);

                if (siteIndex is not null)
                {
                    yield return siteIndex;
                }
            }


            _logger.Info($"Enumerate site \"{site.Name}\". " +
                $"TargetFolderPaths: \"{string.Join(", ", context.EmailFolderNamePatterns)}\", " +
                $"StorageId: {storageId}, ItemId: \"{siteDescriptor.ItemId}\"");

            // Reached in Messages mode, in Folders mode without patterns, or for a site that had a
            // matching folder.
            await foreach (var driveOrFolderItemIndex in EnumerateAndFilterDrivesItems(
                               scanOptions, context, siteDescriptor, baseDirectoryPath, siteWebUrl, cancellationToken))
            {
                yield return driveOrFolderItemIndex;
            }
        }
    }

    /// <summary>
    /// Handles a root that is a specific site, drive or folder. Drive items are emitted first and
    /// resolved target path segments after them, both relative to context.ParentPath with no
    /// site-name segment added.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateChildSiteOrFolderItems(StorageScanOptions scanOptions,
                                                                              EnumerateContext   context,
                                                                              StorageDescriptor   rootDescriptor,
                                                                              string              rootWebUrl,
                                                                              [EnumeratorCancellation]CancellationToken cancellationToken)
    {
        var storageId = scanOptions.StorageId;

        _logger.Info($"Enumerate drive items. BaseUrl: \"{rootWebUrl}\", StorageId: {storageId}, ItemId: \"{rootDescriptor.ItemId}\"");
    
        var baseDirectoryPath = context.ParentPath;

        // The default returns the URL derived from the descriptor's item, but subclasses may
        // supply another.
        var siteWebUrl = await GetEnumerationBaseUrlAsync(rootDescriptor, rootWebUrl);

        if (string.IsNullOrEmpty(siteWebUrl))
        {
            yield break;
        }

        if (!this.HasRelativePath(rootWebUrl, siteWebUrl))
        {
            siteWebUrl = rootWebUrl;
        }

        await foreach (var driveOrFolderItemIndex in EnumerateAndFilterDrivesItems(scanOptions,
                           context, rootDescriptor, baseDirectoryPath, siteWebUrl, cancellationToken))
        {
            yield return driveOrFolderItemIndex;
        }

        // Only if the task is intended to enumerate folders and is required to skip sites, evaluate if the target paths are site or drives/folders
        if (scanOptions.ScanMode is ScanMode.Folders && context.EmailFolderNamePatterns.Count == 0)
        {
            // With no patterns this exit only saves a call, since EnumeratePathSegments yields
            // nothing for an empty list anyway.
            yield break;
        }

        // Attempt to evaluate if the target path is a site or folders
        await foreach (var sourceFolderIndex in EnumeratePathSegments(scanOptions, rootDescriptor,
                           context.EmailFolderNamePatterns, baseDirectoryPath, siteWebUrl, cancellationToken))
        {
            yield return sourceFolderIndex;
        }
    }

    /// <summary>
    /// For each pattern, asks the provider for matching folders under baseUrl. It then fetches each
    /// folder's ACL without caching and emits a folder index rebased onto parentPath; an empty
    /// pattern list yields nothing, and null indexes are skipped.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumeratePathSegments(StorageScanOptions scanOptions,
                                                                    StorageDescriptor   storageDescriptor,
                                                                    IReadOnlyList<string> paths,
                                                                    string              parentPath,
                                                                    string              baseUrl,
                                                                    [EnumeratorCancellation]CancellationToken cancellationToken)
    {
        if (paths.Count == 0)
        {
            yield break;
        }

        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.Info($"Indexing path segments. Path: \"{path}\", StorageId: \"{storageDescriptor.StorageId}\"");

            var folders = await _sharePointStorageProvider.FindPathSegments(
                storageDescriptor, path, baseUrl, false, cancellationToken);

            foreach (var folder in folders)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var folderDescriptor = storageDescriptor.WithItemId(folder.ItemId);

                var folderAcl = await _sharePointStorageProvider.GetUsersWithViewPermissionAsync(
                    folderDescriptor, scanOptions.IntegrationProfileId, cancellationToken);

                // This overload rebases the entry's path onto parentPath before building the
                // folder entry.
                var folderIndex = CreateFolderIndex(scanOptions, folder, parentPath, folderAcl.IdentityIds.ToList());

                if (folderIndex is null)
                {
                    continue;
                }

                yield return folderIndex;
            }
        }
    }

    /// <summary>
    /// The core drive walk. The provider streams drive items, pruning descent with a depth
    /// predicate; IndexFilter applies the context validators, the depth rule is checked again per
    /// entry, an ACL is attached, and the inherited CreateIndex produces the record.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateAndFilterDrivesItems(StorageScanOptions scanOptions,
                                                                            EnumerateContext   context,
                                                                            StorageDescriptor   rootDescriptor,
                                                                            string              basePath,
                                                                            string              siteWebUrl,
                                                                            [EnumeratorCancellation]CancellationToken cancellationToken)
    {
        // Wraps the context-level ACL cache, so lookups made through it are shared with other
        // sites and drives in the same run.
        var aclCache = new SharePointAclCache(context.AclCache);
        // Per-call LRU of ACLs keyed by item id, case-insensitive; each value keeps its LinkedList
        // node so a hit can be moved to the front without searching the list.
        var parentFoldersAclCache = new Dictionary<string, (AclResult Acl, LinkedListNode<string> LruNode)>(StringComparer.OrdinalIgnoreCase);
        var aclLru = new LinkedList<string>();
        // On a hit, the key moves to the front of the list. On a miss, the ACL is fetched through
        // aclCache, inserted at the front, and the tail is evicted once the count exceeds
        // FolderAclCacheCapacity (11 > 10 removes the oldest).
        async Task<AclResult> GetCachedAclAsync(StorageDescriptor storageDescriptor)
        {
            var key = storageDescriptor.ItemId;
            if (parentFoldersAclCache.TryGetValue(key, out var cached))
            {
                aclLru.Remove(cached.LruNode);
                aclLru.AddFirst(cached.LruNode);
                return cached.Acl;
            }

            var resultFromApi = await _sharePointStorageProvider.GetUsersWithViewPermissionAsync(
                aclCache, storageDescriptor, scanOptions.IntegrationProfileId, cancellationToken);

            var node = aclLru.AddFirst(key);
            parentFoldersAclCache[key] = (resultFromApi, node);
            if (parentFoldersAclCache.Count > FolderAclCacheCapacity)
            {
                var last = aclLru.Last;
                aclLru.RemoveLast();
                parentFoldersAclCache.Remove(last!.Value);
            }

            return resultFromApi;
        }

        // When email folder paths were given, folder depth limits are bypassed and every directory
        // is both considered and descended into.
        var ignoreFolderDepth = context.HasEmailFolderPaths;
        using var entryFilter = new IndexFilter(_sharePointStorageProvider, scanOptions.ScanMode, rootDescriptor, siteWebUrl, context.HasEmailFolderPaths);
        var entriesEnumerable = _sharePointStorageProvider
            .EnumerateDriveItems(rootDescriptor, siteWebUrl, context.ExplicitEmailFolderPaths, cancellationToken, entry =>
            {
                // The provider uses only CanEnumerateChildren to decide whether to descend into a
                // folder. Calling this also rebases entry.Path, and the second call below leaves
                // that path unchanged because the base-path prefix is then already present.
                var (_, shouldConsiderByDepth) = GetEntryDepthPermissions(entry, basePath, scanOptions, ignoreFolderDepth);
                return shouldConsiderByDepth;
            });
        // The filter is disposed by the using declaration when this iterator completes or is
        // disposed.
        var filteredEntries = entryFilter.FilterAsync(entriesEnumerable, context.Validators, cancellationToken);

        await foreach (var entry in filteredEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (shouldConsider, _) = GetEntryDepthPermissions(entry, basePath, scanOptions, ignoreFolderDepth);

            if (!shouldConsider)
            {
                continue;
            }

            // Files are looked up by their parent folder's id, falling back to their own id when
            // there is no parent. Siblings therefore share one cached ACL, while directories use
            // their own id.
            var itemId = entry.IsDirectory ? entry.ItemId : entry.ParentItemId ?? entry.ItemId;

            var descriptor = rootDescriptor.WithItemId(itemId);

            AclResult acl;

            if (entry.IsDirectory)
            {
                // Directories skip the local LRU and go straight to the provider with the shared
                // cache.
                acl = await _sharePointStorageProvider.GetUsersWithViewPermissionAsync(
                    aclCache, descriptor, scanOptions.IntegrationProfileId, cancellationToken);
            }
            else
            {
                acl = await GetCachedAclAsync(descriptor);
            }

            // Entries for which the inherited CreateIndex returns null are dropped silently.
            var index = await CreateIndex(scanOptions, entry, rootDescriptor, acl.IdentityIds.ToList(), cancellationToken);
            if (index is not null)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// With no email folder paths, a single fallback validator built without a template is used,
    /// and the last argument is false. Otherwise each path becomes one validator, with forward
    /// slashes turned into backslashes, e.g. "Inbox/Archive" becomes "Inbox\Archive".
    /// </summary>
    private EnumerateContext CreateEnumerateContext(ScanMode scanMode, string parentPath, IReadOnlyList<string> emailFolderPaths, CancellationToken cancellationToken)
    {
        if (emailFolderPaths.Count == 0)
        {
            var fallbackValidator = EntryValidatorFactory.CreateValidator(scanMode, null);
            return new EnumerateContext(parentPath, scanMode, [fallbackValidator], false);
        }

        var validators = new List<IEntryValidator<StorageItemEntry>>();
        foreach (var emailFolderPath in emailFolderPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var expected = emailFolderPath.Replace('/', '\\');

            var validator = EntryValidatorFactory.CreateValidatorByTemplateOrDefault(scanMode, expected);

            validators.Add(validator);
        }

        return new EnumerateContext(parentPath, scanMode, validators.ToArray(), true);
    }

    private BaseIndex CreateFolderIndex(StorageScanOptions scanOptions,
                                        StorageItemEntry entry,
                                        string basePath,
                                        IReadOnlyList<string> acl)
    {
        ApplyBasePath(entry, basePath);

        return CreateFolderIndex(CreateFolderEntry(entry, acl), scanOptions);
    }

    /// <summary>
    /// Evaluates if the path should be considered for indexing.
    /// </summary>
    /// <returns>ShouldConsider = true when the entry is not a directory (always true) ShouldConsider = false when the entry is a directory and it does not meet the deepness level.</returns>
    private (bool ShouldConsider, bool CanEnumerateChildren) GetEntryDepthPermissions(StorageItemEntry  entry,
                                                                                     string            rootPath,
                                                                                     StorageScanOptions scanOptions,
                                                                                     bool ignoreFolderDepth)
    {
        // Rebasing mutates the entry, so files are rebased too even though they return immediately
        // below.
        ApplyBasePath(entry, rootPath);

        // Files are always considered and never descended into.
        if (!entry.IsDirectory)
        {
            return (true, /*canEnumerateChildren*/false);
        }

        if (ignoreFolderDepth)
        {
            return (true, /*canEnumerateChildren*/true);
        }

        // Otherwise the inherited depth rule compares the entry path with rootPath against
        // FolderDepthToConsider, passing true when the scan is in Messages mode.
        return this.GetFolderDepthPermissions(rootPath, entry.Path, scanOptions.FolderDepthToConsider, scanOptions.ScanMode == ScanMode.Messages);
    }

    /// <summary>
    /// Prefixes entry.Path with basePath unless its leading segments already match basePath
    /// case-insensitively. An empty base path has zero segments and therefore never changes the
    /// entry; otherwise the new path combines basePath with DisplayPath when set, else Path.
    /// </summary>
    private void ApplyBasePath(StorageItemEntry entry, string basePath)
    {
        var basePathSegments = PathHelper.GetPathSegments(basePath);
        var entryPathSegments = PathHelper.GetPathSegments(entry.Path);

        var alreadyHasBasePath = entryPathSegments.Length >= basePathSegments.Length
            && entryPathSegments.Take(basePathSegments.Length).SequenceEqual(basePathSegments, StringComparer.OrdinalIgnoreCase);

        if (alreadyHasBasePath)
        {
            return;
        }

        entry.Path = PathHelper.CombineCloud(basePath, entry.DisplayPath ?? entry.Path);
    }

    private bool HasRelativePath(string rootWebUrl, string siteWebUrl)
    {
        if (string.IsNullOrWhiteSpace(rootWebUrl)
            || string.IsNullOrWhiteSpace(siteWebUrl)
            || !rootWebUrl.StartsWith(siteWebUrl, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = rootWebUrl[siteWebUrl.Length..].Trim('/');
        return !string.IsNullOrWhiteSpace(suffix);
    }

    /// <summary>
    /// Combines the two only when the site name differs from the base path, ignoring case.
    /// </summary>
    private string GetSiteDirectoryPath(string siteName, string baseDirectoryPath)
    => !siteName.Equals(baseDirectoryPath, StringComparison.OrdinalIgnoreCase)
            ? PathHelper.CombineCloud(baseDirectoryPath, siteName)
            : baseDirectoryPath;

    private async Task<string?> GetSiteWebUrl(StorageDescriptor siteDescriptor)
    {
        var item = await _sharePointStorageProvider.GetItem(siteDescriptor);
        var siteWebUrl = item?.WebUrl;

        if (Uri.TryCreate(siteWebUrl, UriKind.Absolute, out var uri))
        {
            siteWebUrl = new Uri(uri, ".")
                .ToString()
                .TrimEnd('/');
        }

        return siteWebUrl;
    }

    /// <summary>
    /// Retrieves the effective site URL for SharePoint API operations.SharePoint supports relative URLs for resuming enumeration but requires the full site URL for API authentication
    /// 
    /// </summary>
    /// <param name="descriptor">The storage descriptor of the entry (also Site Storage)</param>
    /// <param name="rootWebUrl">The route web location of the entry. Can be an absolute URL or a relative path (e.g., "Operario  Prueba/Tareas").</param>
    /// <returns>The reliable API accessible SharePoint site URL from SharePoint.</returns>
    protected virtual Task<string?> GetEnumerationBaseUrlAsync(StorageDescriptor descriptor, string rootWebUrl) => GetSiteWebUrl(descriptor);
}
