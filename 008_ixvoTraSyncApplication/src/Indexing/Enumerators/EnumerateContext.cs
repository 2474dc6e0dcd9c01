/*
 * Holds per-enumeration state: the current parent path, the entry validators, and folder name
 * patterns taken from the validators. It also holds a separate SharePoint access-list cache for
 * each context.
 */
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Storages.Providers.SharePoint;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal class EnumerateContext
{
    public EnumerateContext(
        string parentPath, ScanMode scanMode,
        IEntryValidator<StorageItemEntry>[] validators,
        bool hasEmailFolderPaths = false)
    {
        ParentPath = parentPath;
        Validators = validators;
        HasEmailFolderPaths = hasEmailFolderPaths;

        // Uses equality, not a flag test: a mode of Folders combined with Messages takes the
        // message path validators.
        string[] searchedValues = scanMode == ScanMode.Folders
            ? [.. Validators.OfType<EntryFolderPathValidator>().Select(static v => v.GetSearchedValue())]
            : [.. Validators.OfType<EntryMessagePathValidator>().Select(static v => v.GetSearchedValue())];
        EmailFolderNamePatterns = searchedValues;

        // True for an empty validator array, yielding an empty list anyway. Any validator of
        // another type makes ExplicitEmailFolderPaths empty, even when patterns were found.
        var validatorsHaveEmailExplicitPaths = Validators
                                    .All(v => v is EntryFolderPathValidator or EntryMessagePathValidator);
        ExplicitEmailFolderPaths = validatorsHaveEmailExplicitPaths
            ? EmailFolderNamePatterns
            : [];
    }

    public string ParentPath { get; set; }
    public bool HasEmailFolderPaths { get; }
    public IEntryValidator<StorageItemEntry>[] Validators { get; }
    public IReadOnlyList<string> EmailFolderNamePatterns { get; }
    public IReadOnlyList<string> ExplicitEmailFolderPaths { get; }
    /// <summary>
    /// Each context creates its own cache, so cached access lists are not shared between separate
    /// enumerations.
    /// </summary>
    public SharePointAclCache AclCache { get; } = new();
}
