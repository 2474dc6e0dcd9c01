using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

public class EntryFolderValidator : EntryValidator, IEntryValidator<StorageItemEntry>
{
    /// <summary>
    /// Initializes validator with search pattern and optional level restriction.
    /// </summary>
    /// <param name="searchedValue">Folder name to search for (case-insensitive)</param>
    /// <param name="level">Maximum path depth (default: Int32.MaxValue for no restriction)</param>
    public EntryFolderValidator(string searchedValue, int level = int.MaxValue)
        : base(searchedValue, level)
    {
    }

    /// <summary>
    /// Validates if entry matches criteria: is a folder, path not empty, level within range, and name equals pattern (case-insensitive).
    /// </summary>
    /// <param name="entry">Entry to validate</param>
    /// <returns>True if entry matches all criteria</returns>
    public override bool Validate(StorageItemEntry entry)
    {
        // Files and entries with a blank path are rejected before any name check.
        if (!entry.IsDirectory || string.IsNullOrWhiteSpace(entry.Path))
        {
            return false;
        }

        // With no folder name to match, every folder passes and the level is not checked.
        if (string.IsNullOrEmpty(SearchedValue))
        {
            return true;
        }

        // The depth is the number of backslash-separated segments in the entry's own path. For
        // example, "A\B\Inbox" has 3 segments and passes for levels 3 and 4.
        var fileName = PathHelper.GetFileName(entry.Path);
        return entry.Path.Split('\\').Length <= Level &&
               fileName.Equals(SearchedValue, StringComparison.OrdinalIgnoreCase);
    }
}
