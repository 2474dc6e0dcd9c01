/*
 * File entry holding only the base entry's path, creation time, item id and ACL.
 */
namespace ixvoTra.Sync.Application.Indexing.Enumerators;

public class StorageFileEntry : BaseStorageEntry
{
    public StorageFileEntry(
        string path,
        long createdAt,
        string itemId,
        IReadOnlyList<string> acl)
        : base(path, createdAt, itemId, acl)
    {
    }
}
