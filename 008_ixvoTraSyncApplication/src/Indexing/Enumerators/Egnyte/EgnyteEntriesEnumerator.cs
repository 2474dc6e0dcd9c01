/*
 * Turns an Egnyte storage scan into an async stream of indexes. RecursiveEnumerate checks the
 * endpoint, loads the root folder, and works out a cut-off prefix that is removed from every
 * stored path. It splits the email folder paths into name-and-depth validators and plain paths,
 * and fetches users and groups once for all permission queries. It then yields, in this order: an
 * optional scoped root folder index, the indexes for the plain paths' segments, and the results of
 * a folder-by-folder walk. The walk is driven by EgnyteIndexingController's pending folders and
 * filtered by EgnyteIndexFilter.
 */
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.Egnyte;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Egnyte;

internal class EgnyteEntriesEnumerator : CloudEntriesEnumerator, IEntriesEnumerator<BaseIndex>
{
    private ILogger<EgnyteEntriesEnumerator> _logger;
    private readonly IEgnyteStorageProvider _egnyteStorageProvider;

    public EgnyteEntriesEnumerator(ILogger<EgnyteEntriesEnumerator> logger,
                                   ILogger<CloudEntriesEnumerator> cloudEntriesLogger,
                                   ILogger<EntriesEnumerator> entriesLogger,
                                   IFileParserFactory<MessageIndex> messageFileParserFactory,
                                   ISearcherFactory searcherFactory,
                                   IEgnyteStorageProvider egnyteStorageProvider)
        : base(cloudEntriesLogger, entriesLogger, messageFileParserFactory, searcherFactory, egnyteStorageProvider)
    {
        _logger = logger;
        _egnyteStorageProvider = egnyteStorageProvider;
    }

    /// <summary>
    /// Throws ArgumentException before yielding anything when the endpoint is null or empty, or
    /// when the root folder cannot be loaded. With an empty emailFolderPaths list there are no
    /// validators and no plain paths, so only the folder walk produces indexes.
    /// </summary>
    public async IAsyncEnumerable<BaseIndex> RecursiveEnumerate(StorageScanOptions scanOptions, IReadOnlyList<string> emailFolderPaths, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var storageId = scanOptions.StorageId;
        var serviceEndpoint = scanOptions.ServiceEndpoint;

        if (string.IsNullOrEmpty(serviceEndpoint))
        {
            _logger.Warning($"\"ServiceEndpoint\" cannot be null or empty for {StorageType.Egnyte}. StorageId: \"{storageId}\"");
            throw new ArgumentException(@"""ServiceEndpoint"" cannot be null or white space.");
        }

        var storageDescriptor = new StorageDescriptor(storageId, StorageType.Egnyte, scanOptions.RootFolderId, serviceEndpoint: serviceEndpoint);
        var parentItemEntry = await _egnyteStorageProvider.GetFolder(storageDescriptor);

        if (parentItemEntry is null)
        {
            _logger.Warning($"\"parentItemEntry\" cannot be null for {StorageType.Egnyte}. StorageId: \"{storageId}\", ItemId: \"{scanOptions.RootFolderId}\"");
            throw new ArgumentException(@"""parentItemEntry"" cannot be null.");
        }

        // Strips the root's own name (or the scoped path) so stored paths start at the scan root.
        // For example, with a root path "/Shared/Mail" named "Mail", the cut-off is "/Shared/".
        // Only the trailing occurrence is cut.
        var trailingPart = !scanOptions.IsPathScoped ? parentItemEntry.Name : scanOptions.Path;
        // When the root path does not end with the trailing part, the whole root path becomes the
        // cut-off.
        var cutOffPath = parentItemEntry.Path.EndsWith(trailingPart, StringComparison.Ordinal)
                             ? parentItemEntry.Path[..^trailingPart.Length]
                             : parentItemEntry.Path;

        // Email folder paths that yield validation data become validators; the rest come back
        // through standardPaths and are indexed by EnumerateItemsByPaths.
        var validators = CreateValidators(out var standardPaths, scanOptions.ScanMode, parentItemEntry.Path, emailFolderPaths, cancellationToken);
        // The flag is true whenever email folder paths were given, even if none of them produced a
        // validator.
        var indexingContext = new EgnyteIndexingContext(validators,
                                                        parentItemEntry,
                                                        emailFolderPaths.Count > 0,
                                                        storageId,
                                                        scanOptions.ServiceEndpoint,
                                                        cutOffPath);

        // Users and groups are fetched once here and reused for every view-permission query below,
        // so each folder costs one ACL call rather than a directory lookup.
        var users = await _egnyteStorageProvider.GetUsers(storageDescriptor);
        var groups = await _egnyteStorageProvider.GetGroups(storageDescriptor);

        // A root index is built by hand only for a scoped, non-root folder scan; its path is
        // scanOptions.Path as given, not shortened by the cut-off, and its ACL is read for the
        // root folder id.
        if (scanOptions is { IsPathScoped: true, IsStorageRoot: false, ScanMode: ScanMode.Folders })
        {
            var aclResult = await _egnyteStorageProvider.GetUsersWithViewPermissionAsync(users, groups, storageDescriptor, scanOptions.IntegrationProfileId, cancellationToken);
            var rootFolderEntry = new StorageFolderEntry(scanOptions.Path, parentItemEntry.CreatedAt, parentItemEntry.ItemId, parentItemEntry.WebUrl, aclResult.IdentityIds.ToList(), parentItemEntry.IsReadOnly);
            var rootIndex = CreateFolderIndex(rootFolderEntry, scanOptions);

            if (rootIndex is not null)
                yield return rootIndex;
        }

        // Plain-path segments are indexed before the full walk, so their folder indexes come first
        // in the stream.
        await foreach (var index in EnumerateItemsByPaths(scanOptions, users, groups, storageDescriptor, standardPaths, cutOffPath, cancellationToken))
            yield return index;

        await foreach (var index in EnumerateItems(scanOptions, users, groups, indexingContext, cancellationToken))
            yield return index;
    }

    private List<IEntryValidator<StorageItemEntry>> CreateValidators(out IReadOnlyList<string> standardPaths, ScanMode scanMode, string parentFolderPath, IReadOnlyList<string> emailFolderPaths, CancellationToken cancellationToken)
    {
        // The out parameter must be assigned before the early return, so it starts as an array
        // sized to the input.
        standardPaths = new string[emailFolderPaths.Count];

        if (!emailFolderPaths.Any())
            return [];

        var standardFolderPaths = new List<string>();
        var validators = new List<IEntryValidator<StorageItemEntry>>();
        var parentFolderPathLength = PathHelper.GetPathLength(parentFolderPath);

        // The mode switch runs only for paths that yield validation data, so an unknown ScanMode
        // throws ArgumentOutOfRangeException only if at least one such path exists.
        foreach (var folderPath in emailFolderPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (EntryValidator.TryGetValidationData(folderPath, out var validationData))
            {
                switch (scanMode)
                {
                    case ScanMode.Folders:
                        // The validator depth is absolute: the root path length as PathHelper
                        // counts it plus the level from the validation data, e.g. a root length of
                        // 2 and a level of 1 give 3.
                        validators.Add(new EntryFolderValidator(validationData.FolderName, parentFolderPathLength + validationData.Level));
                        break;

                    case ScanMode.Messages:
                        validators.Add(new EntryMessageValidator(validationData.FolderName, parentFolderPathLength + validationData.Level));
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(scanMode), scanMode, null);
                }

                continue;
            }

            standardFolderPaths.Add(folderPath);
        }

        standardPaths = standardFolderPaths.ToArray();

        return validators;
    }

    /// <summary>
    /// For each plain path, every segment returned by FindPathSegments becomes a folder index with
    /// its own ACL; aclIds ends up holding the last segment's ACL.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateItemsByPaths(StorageScanOptions scanOptions, IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, StorageDescriptor storageDescriptor, IReadOnlyList<string> emailFolderPaths, string cutOffPath, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var emailFolderPath in emailFolderPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.Info($"Indexing path segments. Path: \"{emailFolderPath}\", StorageId: \"{storageDescriptor.StorageId}\", ItemId: \"{storageDescriptor.ItemId}\"");

            var entries = await _egnyteStorageProvider.FindPathSegments(storageDescriptor, emailFolderPath, cancellationToken: cancellationToken);
            IReadOnlyList<string>? aclIds = null;

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each segment's permissions are queried with its own item id, not the root's.
                var descriptor = storageDescriptor.WithItemId(entry.ItemId);
                var aclResult = await _egnyteStorageProvider.GetUsersWithViewPermissionAsync(users, groups, descriptor, scanOptions.IntegrationProfileId, cancellationToken);

                aclIds = aclResult.IdentityIds.ToList();
                // The initializer overwrites the path given to the constructor with the shortened
                // one.
                var rootFolderEntry = new StorageFolderEntry(entry.Path, entry.CreatedAt, entry.ItemId, entry.WebUrl, aclIds, entry.IsReadOnly)
                {
                    Path = entry.Path.Substring(cutOffPath.Length)
                };

                var rootIndex = CreateFolderIndex(rootFolderEntry, scanOptions);

                if (rootIndex is not null)
                    yield return rootIndex;
            }

            // aclIds is only non-null after at least one segment was processed, which
            // entries.Count > 0 already guarantees here.
            if (scanOptions.ScanMode == ScanMode.Messages && entries.Count > 0 && aclIds is not null)
            {
                // This takes the deepest path segment, and messages are read only from that
                // folder.
                var lastEntry = entries.Last();
                var lastDescriptor = storageDescriptor.WithItemId(lastEntry.ItemId);
                var messageValidator = new EntryMessageValidator(string.Empty, int.MaxValue);

                // Passing false lists files as well as folders; messages found here reuse the
                // deepest segment's ACL instead of a per-item query.
                await foreach (var entry in _egnyteStorageProvider.EnumerateItems(lastDescriptor, false, cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!messageValidator.Validate(entry))
                        continue;

                    // Substring assumes the path is at least as long as the cut-off; a shorter
                    // path makes it throw ArgumentOutOfRangeException.
                    entry.Path = entry.Path.Substring(cutOffPath.Length);

                    var index = await CreateIndex(scanOptions, entry, lastDescriptor, aclIds, cancellationToken);

                    if (index is not null)
                        yield return index;
                }
            }
        }
    }

    /// <summary>
    /// The filter and controller are disposed when the stream ends, including when the consumer
    /// stops early. A folder's outdated entries are deleted only after every index from that folder
    /// has been yielded.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateItems(StorageScanOptions scanOptions, IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, EgnyteIndexingContext indexingContext, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A default validator exists only when there are no email-folder validators.
        var defaultValidator = CreateDefaultValidator(scanOptions.ScanMode, indexingContext);
        using var egnyteFilter = new EgnyteIndexFilter(indexingContext, scanOptions.ScanMode);
        using var indexingController = new EgnyteIndexingController(indexingContext);

        while (indexingController.TryPopFolder(out var folderItem) && !cancellationToken.IsCancellationRequested)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await foreach (var index in EnumerateFolderItems(scanOptions, users, groups, indexingContext, egnyteFilter, indexingController, defaultValidator, folderItem, cancellationToken))
                yield return index;

            egnyteFilter.DeleteOutdatedEntries(indexingController, folderItem.Path, cancellationToken);
        }
    }

    /// <summary>
    /// Handles one popped folder: lists its children, yields the indexes that pass filtering, and
    /// queues subfolders the depth rules allow for later visits.
    /// </summary>
    private async IAsyncEnumerable<BaseIndex> EnumerateFolderItems(StorageScanOptions scanOptions, IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, EgnyteIndexingContext indexingContext, EgnyteIndexFilter egnyteFilter, EgnyteIndexingController indexingController, IEntryValidator<StorageItemEntry>? defaultValidator, StorageItemEntry folderItem, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var folderItemDescriptor = indexingContext.ParentItemDescriptor.WithItemId(folderItem.ItemId);
        // In folders-only mode no ACL is fetched for this folder, so parentAcl is empty; no file
        // is expected to need it.
        var onlyEnumerateFolders = ShouldEnumerateOnlyFolders(scanOptions.ScanMode, egnyteFilter, folderItem);
        var parentAcl = await GetParentAcl(scanOptions, users, groups, folderItemDescriptor, onlyEnumerateFolders, cancellationToken);
        await using var entryEnumerator = _egnyteStorageProvider.EnumerateItems(folderItemDescriptor, onlyEnumerateFolders, cancellationToken).GetAsyncEnumerator();

        while (await entryEnumerator.MoveNextAsync())
        {
            var entry = entryEnumerator.Current;
            cancellationToken.ThrowIfCancellationRequested();

            // An entry with attempt false is dropped entirely: no index is created and, for a
            // directory, it is not queued.
            var (attempt, indexPermissions) = GetEntryDepthPermissions(scanOptions, indexingContext, defaultValidator, entry);

            if (!attempt)
                continue;

            var depthAttempt = indexingController.ValidateIndexingDepth(entry.Path);

            // The filter can turn one listed entry into zero or more entries, each checked and
            // indexed separately.
            foreach (var filteredEntry in egnyteFilter.EnumerateAndFilterEntry(entry, depthAttempt, cancellationToken))
            {
                // A null default validator means this check is skipped.
                if (defaultValidator?.Validate(filteredEntry) == false)
                    continue;

                // The original entry is passed along so a directory's ACL is looked up by the
                // listed item's id.
                if (await CreateEntryIndex(scanOptions, users, groups, indexingContext, folderItemDescriptor, entry, filteredEntry, parentAcl, cancellationToken) is { } index)
                    yield return index;
            }

            // Files are never queued; directories are queued only when the depth rules allow
            // descending into them.
            if (entry.IsDirectory && indexPermissions)
                indexingController.PushFolder(entry);
        }
    }

    /// <summary>
    /// When email-folder validators exist this returns null, so those validators decide alone which
    /// entries count.
    /// </summary>
    private static IEntryValidator<StorageItemEntry>? CreateDefaultValidator(ScanMode scanMode, EgnyteIndexingContext indexingContext)
    {
        return indexingContext.Validators.Count > 0
            ? null
            : EntryValidatorFactory.CreateValidator(scanMode);
    }

    /// <summary>
    /// In Messages mode, a folder whose name the filter rejects is still listed, but only for its
    /// subfolders.
    /// </summary>
    private bool ShouldEnumerateOnlyFolders(ScanMode scanMode, EgnyteIndexFilter egnyteFilter, StorageItemEntry folderItem)
    {
        return scanMode == ScanMode.Folders || !egnyteFilter.IsFolderNameValid(folderItem.Name);
    }

    /// <summary>
    /// Returns an empty list for folders-only listings. Otherwise it makes one permission query per
    /// folder, and that list is shared by every file in the folder.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetParentAcl(StorageScanOptions scanOptions, IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, StorageDescriptor storageDescriptor, bool onlyFolders, CancellationToken cancellationToken)
    {
        if (onlyFolders)
            return [];

        var aclResult = await _egnyteStorageProvider.GetUsersWithViewPermissionAsync(users, groups, storageDescriptor, scanOptions.IntegrationProfileId, cancellationToken);

        return aclResult.IdentityIds.ToList();
    }

    /// <summary>
    /// Returns whether to process the entry and whether to descend into it. Files are always
    /// processed but never descended.
    /// </summary>
    private (bool attempt, bool indexPermissions) GetEntryDepthPermissions(StorageScanOptions scanOptions, EgnyteIndexingContext indexingContext, IEntryValidator<StorageItemEntry>? defaultValidator, StorageItemEntry entry)
    {
        if (!entry.IsDirectory)
            return (true, false);

        // Any other checks for intermediate folders would be cumulative
        if (defaultValidator is null)
            return (true, true);

        // With a default validator, the base depth rule decides from the root path, the entry
        // path, FolderDepthToConsider and whether messages are scanned.
        return GetFolderDepthPermissions(indexingContext.ParentItemEntry.Path, entry.Path, scanOptions.FolderDepthToConsider, scanOptions.ScanMode == ScanMode.Messages, true);
    }

    /// <summary>
    /// Directories get their own ACL, while files inherit the folder's list. The path is shortened
    /// in place before CreateIndex, e.g. cut-off "/Shared/" (8 characters) turns
    /// "/Shared/Mail/Inbox" into "Mail/Inbox". CreateIndex may return null, which the caller skips.
    /// </summary>
    private async Task<BaseIndex?> CreateEntryIndex(StorageScanOptions scanOptions, IReadOnlyList<EgnyteUser> users, IReadOnlyList<EgnyteGroup> groups, EgnyteIndexingContext indexingContext, StorageDescriptor storageDescriptor, StorageItemEntry entry, StorageItemEntry filteredEntry, IReadOnlyList<string> parentAcl, CancellationToken cancellationToken)
    {
        var aclIds = parentAcl;

        if (filteredEntry.IsDirectory)
        {
            var descriptor = indexingContext.ParentItemDescriptor.WithItemId(entry.ItemId);
            var aclResult = await _egnyteStorageProvider.GetUsersWithViewPermissionAsync(users, groups, descriptor, scanOptions.IntegrationProfileId, cancellationToken);

            aclIds = aclResult.IdentityIds.ToList();
        }

        filteredEntry.Path = filteredEntry.Path.Substring(indexingContext.CutOffPath.Length);
        var index = await CreateIndex(scanOptions, filteredEntry, storageDescriptor, aclIds, cancellationToken);

        return index;
    }
}
