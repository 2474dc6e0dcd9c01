/*
 * Switch model whose flag says whether storages should be refreshed.
 */
namespace ixvoTra.Sync.UI.Model;

internal class StoragesSwitchModel : ISwitchModel
{
    public StoragesSwitchModel(bool refreshStorages)
    {
        RefreshStorages = refreshStorages;
    }

    public bool RefreshStorages { get; }
}
