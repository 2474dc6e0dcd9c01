/*
 * Common shape of an indexed storage item: its path, creation time, item id and access list, all
 * settable after construction.
 */
using ixvoTra.Sync.Application.Indexing.Enumerators;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

public abstract class BaseStorageEntry(
    string path,
    long createdAt,
    string itemId,
    IReadOnlyList<string> acl)
{
    public string Path { get; set; } = path;
    public long CreatedAt { get; set; } = createdAt;
    public string ItemId { get; set; } = itemId;
    public IReadOnlyList<string> Acl { get; set; } = acl;
}
