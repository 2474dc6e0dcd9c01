/*
 * Bundles the inputs that an Egnyte indexing run shares between the filter and the controller: the
 * validators, the root entry of the scan, whether explicit folder paths were given, and an
 * optional cut-off path.
 */
using ixvoTra.Sync.Application.Indexing.Enumerators.Validators;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core.Entries;
using ixvoTra.Sync.Shared.Helpers;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Egnyte;

internal class EgnyteIndexingContext
{
    public EgnyteIndexingContext(
        IReadOnlyList<IEntryValidator<StorageItemEntry>> validators,
        StorageItemEntry parentItemEntry,
        bool hasFolderPathsForIndexing,
        Guid storageId,
        string serviceEndpoint,
        string? cutOffPath
    )
    {
        ParentItemEntry = parentItemEntry;
        // The descriptor identifies the root by storage id, the Egnyte type, the root's item id
        // and the service endpoint; the fourth argument is passed as null.
        ParentItemDescriptor = new StorageDescriptor(
            storageId,
            StorageType.Egnyte,
            parentItemEntry.ItemId,
            null,
            serviceEndpoint
        );
        Validators = validators;
        HasFolderPathsForIndexing = hasFolderPathsForIndexing;
        CutOffPath = cutOffPath;
    }

    public StorageItemEntry ParentItemEntry { get; }
    public StorageDescriptor ParentItemDescriptor { get; }
    public IReadOnlyList<IEntryValidator<StorageItemEntry>> Validators { get; }
    public bool HasFolderPathsForIndexing { get; }
    public string? CutOffPath { get; }
}
