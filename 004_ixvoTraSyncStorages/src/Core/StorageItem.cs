/*
 * Pairs an item id and path with an access list that stays fixed once constructed.
 */
namespace ixvoTra.Sync.Storages.Core;

public class StorageItem
{
    public StorageItem(string id, string path, IReadOnlyList<string> acl)
    {
        Id = id;
        Path = path;
        Acl = acl;
    }

    public string Id { get; set; }
    public string Path { get; set; }
    public IReadOnlyList<string> Acl { get; }
}
