/*
 * Filters a stream of SharePoint storage entries through validators. In folder scan mode with
 * parent-folder indexing on, it also emits the ancestor folders of entries that pass. Folders that
 * fail the folder validator but sit above its level are held in a path-keyed cache. When a
 * descendant passes, its cached ancestors are yielded before it, and ancestors not yet seen are
 * queued. After the input ends, queued paths are resolved from the cache or looked up through the
 * provider from the drive root. All three caches are cleared when enumeration ends or the filter
 * is disposed, so state lasts for one FilterAsync run.
 */
using System.Runtime.CompilerServices;
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.SharePoint;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Filters;

public class SharePointEntryFilter : IDisposable
{
    private ISharePointStorageProvider _sharePointStorageProvider;
    private ScanMode _scanMode;
    /// <summary>
    /// Ancestor paths still needing resolution once the input stream ends, kept in first-seen
    /// order; a Contains check before each enqueue keeps duplicates out.
    /// </summary>
    private readonly Queue<string> notFoundPathsCache;
    private StorageDescriptor _storageDescriptor;
    private string _webUrl;
    private bool _parentFolderIndexing;
    private readonly Dictionary<string, StorageItemEntry> foundFoldersCache;
    private readonly HashSet<string> emittedFoldersCache;

    public SharePointEntryFilter(
        ISharePointStorageProvider sharePointStorageProvider,
        ScanMode scanMode,
        StorageDescriptor storageDescriptor,
        string webUrl,
        bool parentFolderIndexing)
    {
        _sharePointStorageProvider = sharePointStorageProvider;
        _scanMode = scanMode;
        _storageDescriptor = storageDescriptor;
        _webUrl = webUrl;
        _parentFolderIndexing = parentFolderIndexing;

        notFoundPathsCache = new Queue<string>();
        // Both path collections ignore case, so "Docs\A" and "docs\a" count as the same folder.
        foundFoldersCache = new Dictionary<string, StorageItemEntry>(StringComparer.OrdinalIgnoreCase);
        emittedFoldersCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public async IAsyncEnumerable<StorageItemEntry> FilterAsync(
        IAsyncEnumerable<StorageItemEntry> entries,
        IEntryValidator<StorageItemEntry>[] validators,
        [EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var entry in entries.WithCancellation(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // With no validators every entry passes unchanged; otherwise the loop below would
                // yield nothing and drop them all.
                if (validators.Length == 0)
                {
                    yield return entry;

                    continue;
                }

                foreach (var validator in validators)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // In folder mode a folder validator yields or caches the entry; the loop breaks
                    // only when the entry passed, so later validators still see the others.
                    if (_scanMode == ScanMode.Folders && validator is EntryFolderValidator entryFolderValidator)
                    {
                        foreach (var item in YieldIfValidOrCache(entryFolderValidator, entry))
                            yield return item;

                        if (entryFolderValidator.Validate(entry))
                            break;
                    }
                    else if (validator.Validate(entry))
                    {
                        yield return entry;

                        break;
                    }
                }
            }

            // Runs only after the whole input has been consumed, since ancestors are queued while
            // passing entries are processed.
            await foreach (var resolvedEntry in ResolveNotFoundEntries(cancellationToken))
            {
                yield return resolvedEntry;
            }
        }
        finally
        {
            // Clean chaches
            ResetCaches();
        }
    }

    private IEnumerable<StorageItemEntry> YieldIfValidOrCache(EntryFolderValidator validator, StorageItemEntry entry)
    {
        if (validator.Validate(entry))
        {
            if (_parentFolderIndexing)
            {
                foreach (var cached in YieldCachedParentsAndQueueMissing(entry))
                    yield return cached;
            }

            yield return entry;
        }
        else if (ShouldCache(entry, validator))
        {
            // TryAdd keeps the first entry seen for a path and ignores later ones with the same
            // path.
            foundFoldersCache.TryAdd(entry.Path, entry);
        }
    }

    private bool ShouldCache(StorageItemEntry entry, EntryFolderValidator validator)
    {
        if (!_parentFolderIndexing || !entry.IsDirectory || string.IsNullOrEmpty(entry.Path)) return false;

        // Level counts backslash-separated segments; with a validator level of 3, "A\B" (level 2)
        // is cached but "A\B\C" (level 3) is not, since only folders above the validator's level
        // are kept as possible parents.
        var level = entry.Path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
        return level <= validator.GetLevel() - 1;
    }

    private async IAsyncEnumerable<StorageItemEntry> ResolveNotFoundEntries(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Builds the drive-root ID by copying domain, site path, list item and drive from the
        // storage's item ID and setting the item part to "root" as a folder, so each queued path
        // is looked up from the top.
        var splitedItemId = SharePointItemId.FromString(_storageDescriptor.ItemId);
        var rootId = new SharePointItemId(
            "root",
            splitedItemId.Domain,
            splitedItemId.SiteLocalPath,
            splitedItemId.ListItemId,
            splitedItemId.DriveId,
            SharePointTypeItem.Folder).ToString();

        var rootDescriptor = _storageDescriptor.WithItemId(rootId);

        // Cancellation ends this loop without throwing; paths left in the queue are cleared by the
        // finally block in FilterAsync.
        while (notFoundPathsCache.TryDequeue(out var path) && !cancellationToken.IsCancellationRequested)
        {
            // Skips paths that were emitted as cached parents after they had been queued.
            if (emittedFoldersCache.Contains(path))
                continue;
            if (foundFoldersCache.TryGetValue(path, out var cachedEntry))
            {
                yield return cachedEntry;

                continue;
            }

            var pathSegmentEntries = await _sharePointStorageProvider.FindPathSegments(
                rootDescriptor,
                path,
                _webUrl,
                false,
                cancellationToken);

            foreach (var pathSegmentEntry in pathSegmentEntries)
                yield return pathSegmentEntry;
        }
    }

    private IEnumerable<StorageItemEntry> YieldCachedParentsAndQueueMissing(StorageItemEntry entry)
    {
        // Slashes become backslashes so both separators split into the same segments.
        var normalizedPath = entry.Path.Replace('/', '\\');
        var segments = normalizedPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var currentPath = new System.Text.StringBuilder();

        // For "A\B\file.txt" this checks "A" and then "A\B".
        for (var i = 0; i < segments.Length - 1; i++) // STOP no incluir el propio fichero
        {
            var segment = segments[i];
            if (currentPath.Length > 0)
                currentPath.Append('\\');

            currentPath.Append(segment);
            var pathToCheck = currentPath.ToString();

            if (foundFoldersCache.TryGetValue(pathToCheck, out var cachedParent))
            {
                yield return cachedParent;

                // Removing the folder after yielding it emits each cached parent at most once,
                // even when many children share it; its path is remembered so later children
                // neither yield nor queue it again.
                foundFoldersCache.Remove(pathToCheck);
                emittedFoldersCache.Add(pathToCheck);
            }
            else if (!emittedFoldersCache.Contains(pathToCheck)
                     && !notFoundPathsCache.Contains(pathToCheck, StringComparer.OrdinalIgnoreCase))
            {
                notFoundPathsCache.Enqueue(pathToCheck);
            }
        }
    }

    private void ResetCaches()
    {
        notFoundPathsCache.Clear();
        foundFoldersCache.Clear();
        emittedFoldersCache.Clear();
    }

    /// <summary>
    /// Only clears the caches; the provider passed in is not disposed here.
    /// </summary>
    public void Dispose()
    {
        ResetCaches();
    }
}
