/*
 * Walks an Autodesk storage and yields index records for its folders and files, building on the
 * cloud enumerator base class for index creation and depth rules. When the scan root decodes to a
 * hubs item, each project is scanned on its own, with its own users, descriptor and scan options.
 * Otherwise the root's users are fetched once, and the root folder may itself be indexed.
 * ProcessRecursiveEnumerate then picks either a full breadth-first walk from the root or a walk
 * limited to listed paths. EnumerateParentStorageItems runs the breadth-first queue, where each
 * folder carries its path and ACL; files take their parent folder's ACL, and each folder gets its
 * own from the provider.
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
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.Autodesk;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal class AutodeskEntriesEnumerator(
    ILogger<AutodeskEntriesEnumerator> logger,
    ILogger<CloudEntriesEnumerator> cloudEntriesLogger,
    ILogger<EntriesEnumerator> entriesLogger,
    IFileParserFactory<MessageIndex> messageFileParserFactory,
    ISearcherFactory searcherFactory,
    IAutodeskStorageProvider autodeskStorageProvider
) : CloudEntriesEnumerator(cloudEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory,
    autodeskStorageProvider), IEntriesEnumerator<BaseIndex>
{
    private readonly ILogger<AutodeskEntriesEnumerator> _logger = logger;
    private readonly IAutodeskStorageProvider _autodeskStorageProvider = autodeskStorageProvider;

    /// <summary>
    /// Declared with `new`, so it hides the base method. Because the class lists
    /// IEntriesEnumerator&lt;BaseIndex&gt; again, calls through that interface reach this version,
    /// while calls through a CloudEntriesEnumerator reference reach the base one.
    /// </summary>
    public new async IAsyncEnumerable<BaseIndex> RecursiveEnumerate(StorageScanOptions scanOptions, IReadOnlyList<string> emailFolderPaths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Guid storageId = scanOptions.StorageId;
        // The decoded id is nullable; when it is null, rootType is null too and the non-hub branch
        // below runs.
        AutodeskId? rootId = AutodeskId.FromBase64(scanOptions.RootFolderId);

        StorageDescriptor descriptor = new(
            storageId,
            StorageType.Autodesk,
            scanOptions.RootFolderId,
            null,
            null
        );

        AutodeskItemType? rootType = rootId?.Type;

        // A hubs root is expanded project by project, and each project's contents sit under a path
        // named after the project.
        if (rootType == AutodeskItemType.Hubs)
        {
            await foreach (StorageItemEntry project in _autodeskStorageProvider.EnumerateProjects(descriptor, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Info(
                    $"Enumerate Autodesk project \"{project.Name}\". StorageId: {storageId}, ItemId: \"{descriptor.ItemId}\""
                );

                string projectPath = PathHelper.CombineCloud(scanOptions.Path, project.Name);
                // The per-project options keep every setting of the scan but swap in the project
                // path and the project's item id.
                StorageScanOptions projectScanOptions = CreateStorageScanOption(scanOptions, project, projectPath);
                StorageDescriptor projectDescriptor = descriptor.WithItemId(project.ItemId);

                IReadOnlyList<AutodeskUser> projectUsers =
                    await _autodeskStorageProvider.GetProjectUsers(projectDescriptor, cancellationToken);
                // Tracks whether the project produced anything. Empty projects get no folder index
                // and cost no ACL request.
                bool hasProjectIndexes = false;

                await foreach (BaseIndex index in ProcessRecursiveEnumerate(projectUsers, projectDescriptor, projectScanOptions,
                                   emailFolderPaths, cancellationToken))
                {
                    hasProjectIndexes = true;
                    yield return index;
                }

                // The project folder index is emitted after its contents, and only when at least
                // one index came from them.
                if (!hasProjectIndexes)
                    continue;

                AclResult projectAcl = await _autodeskStorageProvider.GetUsersWithViewPermissionAsync(
                    projectUsers,
                    projectDescriptor,
                    scanOptions.IntegrationProfileId,
                    cancellationToken
                );

                StorageFolderEntry projectEntry = new(
                    projectPath,
                    project.CreatedAt,
                    project.ItemId,
                    project.WebUrl,
                    projectAcl.IdentityIds.ToList(),
                    project.IsReadOnly,
                    project.ReferenceNumber);

                // Built with the outer scanOptions rather than projectScanOptions. A null result
                // means the base class declined to index the entry, and nothing is yielded.
                BaseIndex? projectIndex = CreateFolderIndex(projectEntry, scanOptions);

                if (projectIndex is not null)
                    yield return projectIndex;
            }

            // A hub scan ends here and never falls through to treating the hub itself as a folder.
            yield break;
        }

        IReadOnlyList<AutodeskUser> users = await _autodeskStorageProvider.GetProjectUsers(descriptor, cancellationToken);

        // The root folder gets its own index only for a path-scoped Folders scan that does not
        // start at the storage root. In every other case only its contents are indexed.
        if (scanOptions is { IsPathScoped: true, IsStorageRoot: false, ScanMode: ScanMode.Folders })
        {
            StorageItemEntry? rootFolder = await _autodeskStorageProvider.GetFolder(descriptor, cancellationToken);

            // An unresolved root stops the whole enumeration with an exception when the caller
            // reaches this step.
            if (rootFolder is null)
                throw new ArgumentException(
                    $"Failed to resolve Autodesk folder. StorageId: \"{storageId}\", ItemId: \"{descriptor.ItemId}\"");

            AclResult rootAcl = await _autodeskStorageProvider.GetUsersWithViewPermissionAsync(
                users,
                descriptor,
                scanOptions.IntegrationProfileId,
                cancellationToken
            );

            StorageFolderEntry rootEntry = new(
                scanOptions.Path,
                rootFolder.CreatedAt,
                rootFolder.ItemId,
                rootFolder.WebUrl,
                rootAcl.IdentityIds.ToList(),
                rootFolder.IsReadOnly,
                null);

            BaseIndex? rootIndex = CreateFolderIndex(rootEntry, scanOptions);

            if (rootIndex is not null)
                yield return rootIndex;
        }

        await foreach (BaseIndex index in ProcessRecursiveEnumerate(users, descriptor, scanOptions, emailFolderPaths,
                           cancellationToken))
        {
            yield return index;
        }
    }

    /// <summary>
    /// Copies every option from the parent scan, replacing only the path and passing the entry's
    /// item id in the root folder position.
    /// </summary>
    private StorageScanOptions CreateStorageScanOption(StorageScanOptions scanOptions, StorageItemEntry entry, string path)
    {
        return new StorageScanOptions(
            scanOptions.StorageId,
            scanOptions.IntegrationProfileId,
            scanOptions.ScanTime,
            path,
            scanOptions.ScanMode,
            scanOptions.ScanType,
            scanOptions.IndexingMode,
            scanOptions.StorageType,
            entry.ItemId,
            scanOptions.ServiceEndpoint,
            scanOptions.FolderDepthToConsider
        );
    }

    private async IAsyncEnumerable<BaseIndex> ProcessRecursiveEnumerate(
        IReadOnlyList<AutodeskUser> projectUsers,
        StorageDescriptor rootDescriptor,
        StorageScanOptions scanOptions,
        IReadOnlyList<string> emailFolderPaths,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A non-empty path list switches to restricted mode. The same flag later stops the
        // breadth-first walk from descending into subfolders.
        bool isSubfolderIndexingLocked = emailFolderPaths.Any();

        // With no listed paths, the whole tree under the root is walked, starting from the root's
        // own ACL.
        if (!isSubfolderIndexingLocked)
        {
            _logger.Info($"User paths not added. StorageId: \"{rootDescriptor.StorageId}\"");

            var aclData = await _autodeskStorageProvider.GetUsersWithViewPermissionAsync(
                projectUsers,
                rootDescriptor,
                scanOptions.IntegrationProfileId,
                cancellationToken
            );

            StorageItem rootFolder = new(
                rootDescriptor.ItemId,
                scanOptions.Path,
                aclData.IdentityIds.ToList()
            );

            await foreach (BaseIndex index in EnumerateParentStorageItems(projectUsers, rootDescriptor, scanOptions, rootFolder,
                               isSubfolderIndexingLocked, cancellationToken))
            {
                yield return index;
            }

            yield break;
        }

        _logger.Info(
            $"User paths count \"{emailFolderPaths.Count}\". StorageId \"{scanOptions.StorageId}\"");

        foreach (string userPath in emailFolderPaths)
        {
            _logger.Info(
                $"Enumerate entries on user path \"{userPath}\". StorageId \"{scanOptions.StorageId}\"");

            // Resolves the listed path into one entry per folder segment. A path that resolves to
            // no segments is skipped without an index.
            List<StorageItemEntry> segmentEntries = await _autodeskStorageProvider.FindPathSegments(
                rootDescriptor,
                userPath,
                cancellationToken: cancellationToken
            );

            if (!segmentEntries.Any())
                continue;

            string currentPath = scanOptions.Path;

            // Each segment is indexed as a folder, with its path built up step by step. For a path
            // with segments "a" and "b", the first pass indexes root+"a" and the second
            // root+"a"+"b", each with its own ACL request.
            for (int index = 0; index < segmentEntries.Count; index++)
            {
                StorageItemEntry entry = segmentEntries[index];
                currentPath = PathHelper.CombineCloud(currentPath, entry.Name);

                StorageDescriptor entryDescriptor = rootDescriptor.WithItemId(entry.ItemId);
                AclResult aclResult = await _autodeskStorageProvider.GetUsersWithViewPermissionAsync(
                    projectUsers,
                    entryDescriptor,
                    scanOptions.IntegrationProfileId,
                    cancellationToken
                );

                List<string> identityIds = aclResult.IdentityIds.ToList();
                StorageFolderEntry folderEntry = new(
                    currentPath,
                    entry.CreatedAt,
                    entry.ItemId,
                    entry.WebUrl,
                    identityIds,
                    entry.IsReadOnly,
                    null);

                BaseIndex? folderIndex = CreateFolderIndex(folderEntry, scanOptions);

                if (folderIndex is not null)
                    yield return folderIndex;

                bool isLastSegment = index == segmentEntries.Count - 1;

                // Only the last segment is opened, and only in Messages mode. Intermediate folders
                // and Folders-mode scans yield just the folder indexes above.
                if (!isLastSegment || scanOptions.ScanMode != ScanMode.Messages)
                    continue;

                // The last folder is walked in locked mode, so only its direct files are
                // considered; its subfolders are neither indexed nor descended.
                StorageItem parentFolder = new(folderEntry.ItemId, currentPath, identityIds);

                await foreach (BaseIndex parentIndex in EnumerateParentStorageItems(projectUsers, rootDescriptor, scanOptions,
                                   parentFolder, isSubfolderIndexingLocked, cancellationToken))
                {
                    yield return parentIndex;
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first walk that starts from rootFolder. Folders are dequeued one at a time, their
    /// children are listed through the provider, and qualifying subfolders are appended to the
    /// queue.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateParentStorageItems(
        IReadOnlyList<AutodeskUser> projectUsers,
        StorageDescriptor rootDescriptor,
        StorageScanOptions scanOptions,
        StorageItem rootFolder,
        bool isSubfolderIndexingLocked,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Queue<StorageItem> queue = new();
        queue.Enqueue(rootFolder);

        // The validator decides which entries become indexes. Descending into folders is decided
        // separately by the depth permissions, so a folder can be traversed without being indexed.
        IEntryValidator<StorageItemEntry> entryValidator = EntryValidatorFactory.CreateValidator(scanOptions.ScanMode);
        // The provider's folder filter query is passed only in Folders mode; other modes list
        // children unfiltered.
        IReadOnlyDictionary<string, string>? queryFilter = scanOptions.ScanMode == ScanMode.Folders
            ? AutodeskStorageProvider.FolderFilterQuery
            : null;

        // Cancellation seen between folders ends the walk quietly. Cancellation during a folder's
        // listing throws at the check inside the loop.
        while (queue.TryDequeue(out StorageItem? folder) && !cancellationToken.IsCancellationRequested)
        {
            StorageDescriptor descriptor = rootDescriptor.WithItemId(folder.Id);

            await foreach (StorageItemEntry childEntry in _autodeskStorageProvider.EnumerateItems(descriptor, queryFilter, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The child's path must be set before the depth check, which measures depth from
                // rootFolder.Path.
                childEntry.Path = CreateChildPath(folder, childEntry.Name);
                (bool enqueueChild, bool enumerateChildFolder) = GetEntryDepthPermissions(childEntry, rootFolder.Path,
                    scanOptions, isSubfolderIndexingLocked);

                if (!enqueueChild)
                    continue;

                // Looked up before validation because a directory's ACL is needed both for its own
                // index and for the queue entry its files later inherit.
                IReadOnlyList<string> acl = await GetEntryAcl(childEntry, folder.Acl, projectUsers, rootDescriptor,
                    scanOptions.IntegrationProfileId, cancellationToken);

                if (entryValidator.Validate(childEntry))
                {
                    BaseIndex? index = await CreateIndex(scanOptions, childEntry,
                        descriptor, acl, cancellationToken);

                    if (index is not null)
                        yield return index;
                }

                // The queued folder carries its own ACL, so files found inside it inherit that ACL
                // without another provider call.
                if (childEntry.IsDirectory && enumerateChildFolder)
                    queue.Enqueue(new StorageItem(childEntry.ItemId, childEntry.Path, acl));
            }
        }
    }

    /// <summary>
    /// Files are always processed but never descended. In locked mode directories are dropped
    /// entirely. Otherwise the base class applies the configured folder depth limit, and the
    /// Messages flag is passed along.
    /// </summary>
    private (bool EnqueueChild, bool EnumerateChildFolder) GetEntryDepthPermissions(StorageItemEntry entry,
        string rootPath,
        StorageScanOptions scanOptions,
        bool isSubfolderIndexingLocked)
    {
        if (!entry.IsDirectory)
            return (true, false);

        if (isSubfolderIndexingLocked)
            return (false, false);

        return GetFolderDepthPermissions(rootPath, entry.Path, scanOptions.FolderDepthToConsider,
            scanOptions.ScanMode == ScanMode.Messages, true);
    }

    /// <summary>
    /// A file reuses its parent's ACL list as is. A directory triggers a view-permission lookup
    /// against the project users for its own item id.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetEntryAcl(StorageItemEntry entry,
        IReadOnlyList<string> parentAcl,
        IReadOnlyList<AutodeskUser> projectUsers,
        StorageDescriptor rootDescriptor,
        string integrationProfileId,
        CancellationToken cancellationToken)
    {
        if (!entry.IsDirectory)
            return parentAcl;

        StorageDescriptor currentDescriptor = rootDescriptor.WithItemId(entry.ItemId);
        AclResult aclResult = await _autodeskStorageProvider.GetUsersWithViewPermissionAsync(
            projectUsers,
            currentDescriptor,
            integrationProfileId,
            cancellationToken
        );

        return aclResult.IdentityIds.ToList();
    }

    private string CreateChildPath(StorageItem folder, string childName)
    {
        return PathHelper.CombineCloud(folder.Path, childName);
    }
}
