/*
 * Holds the stack of folders still to visit in an Egnyte scan, so traversal is depth-first, with
 * the last pushed folder popped first. PushFolder drops folders deeper than a limit derived from
 * the validators, and the filter calls AnyFolderStartsWith to learn whether work remains under a
 * path.
 */
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Storages.Core.Entries;
using System.Diagnostics.CodeAnalysis;
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Egnyte;

internal class EgnyteIndexingController : IDisposable
{
    /// <summary>
    /// Stays unlimited when there are no validators.
    /// </summary>
    private readonly int _maxFolderIndexingDepth = int.MaxValue;
    private readonly Stack<StorageItemEntry> _storageEntries = new();

    public EgnyteIndexingController(EgnyteIndexingContext context)
    {
        if (context.Validators.Any())
        {
            var maxNormalizedLevel = context.Validators.Max(x => x.GetLevel());
            // Example: a deepest validator level of 2 and a root path length of 3 give a limit of
            // 5, which PushFolder compares against each folder's PathHelper.GetPathLength.
            _maxFolderIndexingDepth = maxNormalizedLevel + PathHelper.GetPathLength(context.ParentItemEntry.Path);
        }

        // The root is queued unless explicit folder paths are set and there are no validators; in
        // that case the stack starts empty.
        if (context.HasFolderPathsForIndexing == false ||
            context.Validators.Any())
        {
            _storageEntries.Push(context.ParentItemEntry);
        }
    }

    public bool TryPopFolder([MaybeNullWhen(false)] out StorageItemEntry entry)
    {
        return _storageEntries.TryPop(out entry);
    }

    public void PushFolder(StorageItemEntry entry)
    {
        if (ValidateIndexingDepth(entry.Path) == false)
        {
            return;
        }

        _storageEntries.Push(entry);
    }

    public bool AnyFolderStartsWith(string path)
    {
        return _storageEntries.Any(x => x.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase));
    }

    public bool ValidateIndexingDepth(string itemPath)
    {
        return PathHelper.GetPathLength(itemPath) <= _maxFolderIndexingDepth;
    }

    public void Dispose()
    {
        _storageEntries.Clear();
    }
}
