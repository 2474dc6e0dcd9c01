using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

/// <summary>
/// Validates email message entries by exact parent path match.
/// Used for single-file partial scan where we need to find a specific file by its parent path.
/// </summary>
public class EntryMessagePathValidator(string? withParentPath = null) : IEntryValidator<StorageItemEntry>
{
    /// <summary>
    /// Validates if entry is an email file with matching parent path.
    /// </summary>
    /// <param name="entry">Entry to validate</param>
    /// <returns>True if entry is an email file with matching parent path</returns>
    public bool Validate(StorageItemEntry entry)
    {
        // Only .msg and .eml files pass, and the extension comes from the entry name, not its
        // path.
        if (entry.IsDirectory)
        {
            return false;
        }

        var extension = Path.GetExtension(entry.Name).ToLowerInvariant();
        if (extension is not ".msg" and not ".eml")
        {
            return false;
        }

        // With no parent path given, every message file passes, whatever folder it is in.
        if (string.IsNullOrWhiteSpace(withParentPath))
        {
            return true;
        }

        // Forward slashes are turned into backslashes before the compare, so "A/B/x.eml" matches
        // the parent "A\B". A null directory becomes an empty string.
        var directoryName = PathHelper.GetDirectoryName(entry.Path)?.Replace('/', '\\') ?? string.Empty;
        return directoryName.Equals(withParentPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the depth of the searched parent path.
    /// </summary>
    /// <returns>Path length of the parent path, or of an empty path when none is set</returns>
    public int GetLevel()
    {
        // With no parent path, the depth of an empty path is returned.
        return PathHelper.GetPathLength(withParentPath ?? string.Empty);
    }

    public string GetSearchedValue()
    {
        return withParentPath ?? string.Empty;
    }
}
