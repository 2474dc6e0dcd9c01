/*
 * Decides which storage entries a scan passes on, based on the context's validators and the scan
 * mode. In folder scans, directories that fail the folder validator are parked in a path cache.
 * When a descendant later passes, its cached ancestors are released first, root-most first,
 * followed by the descendant itself. DeleteOutdatedEntries drops cached folders under path
 * prefixes that no queued folder in the controller lies beneath, and Dispose empties the cache.
 */
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Storages.Core.Entries;
using System.Text;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Egnyte;

internal class EgnyteIndexFilter : IDisposable
{
    private EgnyteIndexingContext _indexingContext;
    private ScanMode _scanMode;
    private readonly IReadOnlyList<IEntryValidator<StorageItemEntry>> _validators;
    /// <summary>
    /// Keyed by path, ignoring case; holds folders that failed the folder validator within the
    /// allowed depth.
    /// </summary>
    private readonly Dictionary<string, StorageItemEntry> _findFolderEntriesCache;

    public EgnyteIndexFilter(EgnyteIndexingContext context,
        ScanMode scanMode
    )
    {
        _indexingContext = context;
        _scanMode = scanMode;
        _validators = _indexingContext.Validators;
        _findFolderEntriesCache = new Dictionary<string, StorageItemEntry>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts every name when there are no validators; otherwise accepts only a name equal,
    /// ignoring case, to some validator's searched value.
    /// </summary>
    public bool IsFolderNameValid(string name)
    {
        if (_indexingContext.Validators.Any() == false)
        {
            return true;
        }

        return _indexingContext.Validators.Any(x => name.Equals(x.GetSearchedValue(), StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<StorageItemEntry> EnumerateAndFilterEntry(
        StorageItemEntry entry,
        bool isValidIndexingDepth,
        CancellationToken cancellationToken
    )
    {
        if (_validators.Any() == false)
        {
            yield return entry;
        }
        else
        {
            // The entry is yielded at most once, at the first validator that does not reject it,
            // and nothing is yielded if every validator rejects it. Other validator types, or a
            // folder validator meeting a file or a message scan, accept the entry outright.
            foreach (var validator in _validators)
            {
                cancellationToken.ThrowIfCancellationRequested();

                switch (validator)
                {
                    case EntryFolderValidator when _scanMode == ScanMode.Folders && entry.IsDirectory:
                        if (validator.Validate(entry) == false)
                        {
                            if (isValidIndexingDepth)
                            {
                                _findFolderEntriesCache.TryAdd(entry.Path, entry);
                            }

                            continue;
                        }
                        else
                        {
                            // Cached ancestors come out before the entry itself: for A\B\C, the
                            // cached A, then A\B, then C.
                            foreach (var parentEntry in EnumerateParentEntries(entry))
                            {
                                yield return parentEntry;
                            }
                        }

                        break;
                    case EntryMessageValidator when _scanMode == ScanMode.Messages && validator.Validate(entry) == false:
                        continue;
                }

                yield return entry;
                break;
            }
        }
    }

    private IEnumerable<StorageItemEntry> EnumerateParentEntries(StorageItemEntry entry)
    {
        // Only backslash separates parts, and Take(Length - 1) leaves out the entry's own path, so
        // A\B\C checks only A and A\B.
        var pathParts = entry.Path.Split('\\', StringSplitOptions.RemoveEmptyEntries);

        var currentPath = new StringBuilder();
        foreach (var part in pathParts.Take(pathParts.Length - 1))
        {
            if (currentPath.Length > 0)
            {
                currentPath.Append('\\');
            }

            currentPath.Append(part);

            var pathToCheck = currentPath.ToString();

            if (_findFolderEntriesCache.TryGetValue(pathToCheck, out var parentEntry))
            {
                yield return parentEntry;

                // Removing a found ancestor means it is emitted once, even when several of its
                // descendants pass later.
                _findFolderEntriesCache.Remove(pathToCheck);
            }
        }
    }

    public void DeleteOutdatedEntries(
        EgnyteIndexingController egnyteIndexingController,
        string storageItemPath,
        CancellationToken cancellationToken
    )
    {
        if (_findFolderEntriesCache.Any() == false)
        {
            return;
        }

        // Example with parent Root and path Root\X\Y: prefixes Root\X\Y and Root\X are tested and
        // Root is skipped. A prefix's cached keys are kept while any queued folder path starts
        // with that prefix.
        var pathParts = storageItemPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Iterate over all possible prefixes of the entry's path.
        for (var i = pathParts.Length; i > 0; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // StartsWith is a plain string test, so the prefix Root\Ab also covers keys under
            // Root\Abc.
            var currentPath = string.Join('\\', pathParts.Take(i));

            // Skip the current path if it matches the parent item entry path
            if (currentPath.Equals(_indexingContext.ParentItemEntry.Path, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Check if any items in the controller are within this path.
            if (egnyteIndexingController.AnyFolderStartsWith(currentPath))
            {
                continue;
            }

            // If we find any items that match the current path, remove them from the dictionary.
            // Use ToList() to avoid modifying the collection while iterating.
            var keysToRemove = _findFolderEntriesCache.Keys
                .Where(key => key.StartsWith(currentPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var key in keysToRemove)
            {
                _findFolderEntriesCache.Remove(key);
            }
        }
    }

    public void Dispose()
    {
        _findFolderEntriesCache.Clear();
    }
}
