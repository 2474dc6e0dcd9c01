using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

/// <summary>
/// Validates folder entries by exact path match.
/// Used for single-file partial scan where we need to find a specific folder by its exact path.
/// </summary>
/// <remarks>
/// Initializes validator with exact folder path.
/// </remarks>
/// <param name="path">The exact folder path to match</param>
public class EntryFolderPathValidator(string path) : IEntryValidator<StorageItemEntry>
{
    /// <summary>
    /// Validates if entry is a folder with matching path.
    /// </summary>
    /// <param name="entry">Entry to validate</param>
    /// <returns>True if entry is a folder with matching path</returns>
    public bool Validate(StorageItemEntry entry)
    {
        // The path must match exactly apart from case; a child or parent of the searched folder
        // does not match.
        return entry.IsDirectory && !string.IsNullOrWhiteSpace(entry.Path) &&
               entry.Path.Equals(path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the depth of the searched folder path.
    /// </summary>
    /// <returns>Path length of the searched folder path</returns>
    public int GetLevel()
    {
        // The searched path's own depth is reported as the level, since this validator looks for
        // that one folder.
        return PathHelper.GetPathLength(path);
    }

    /// <summary>
    /// The exact path is the searched value, unlike the template validators, which use only a
    /// folder name.
    /// </summary>
    public string GetSearchedValue()
    {
        return path;
    }
}
