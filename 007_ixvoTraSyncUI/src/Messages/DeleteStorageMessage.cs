/*
 * Message that carries the StorageItemViewModel of the storage to be deleted, as a read-only
 * property set at construction.
 */
using ixvoTra.Sync.UI.ViewModels.Micro;

namespace ixvoTra.Sync.UI.Messages;

public class DeleteStorageMessage
{
    public DeleteStorageMessage(StorageItemViewModel storageViewModel)
    {
        StorageViewModel = storageViewModel;
    }

    public StorageItemViewModel StorageViewModel { get; }
}
