/*
 * Accepts only .msg and .eml files whose parent folder, when a name is searched, equals that name
 * or ends with it as a whole last segment within the depth limit.
 */
using ixvoTra.Sync.Shared.Helpers;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

public class EntryMessageValidator : EntryValidator
{
    public EntryMessageValidator(string searchedValue, int level = int.MaxValue)
        : base(searchedValue, level)
    {
    }

    public override bool Validate(StorageItemEntry entry)
    {
        if (entry.IsDirectory)
        {
            return false;
        }

        var extension = Path.GetExtension(entry.Name).ToLowerInvariant();
        if (extension is not ".msg" and not ".eml")
        {
            return false;
        }

        // An empty search value accepts every message file.
        if (string.IsNullOrEmpty(SearchedValue))
        {
            return true;
        }

        var directoryName = PathHelper.GetDirectoryName(entry.Path);
        if (string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        // With Level 3 and "Inbox", parent "A\B\Inbox" has three segments and passes, while
        // "A\MyInbox" fails.
        return directoryName.Split('\\').Length <= Level &&
               (directoryName.Equals(SearchedValue, StringComparison.OrdinalIgnoreCase) ||
                directoryName.EndsWith('\\' + SearchedValue, StringComparison.OrdinalIgnoreCase));
    }
}
