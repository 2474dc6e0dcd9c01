/*
 * Holds one storage item as a mutable record. The constructor takes the id, name, folder flag and
 * creation value, and sets WebUrl and Path to empty strings, so neither is null after
 * construction.
 */
namespace ixvoTra.Sync.Storages.Core.Entries;

public class StorageItemEntry
{
    public StorageItemEntry(string itemId, string name, bool isDirectory, long createdAt)
    {
        ItemId = itemId;
        Name = name;
        IsDirectory = isDirectory;
        CreatedAt = createdAt;
        WebUrl = string.Empty;
        Path = string.Empty;
    }

    public string ItemId { get; set; }
    public string Name { get; set; }
    public bool IsDirectory { get; set; }
    public long CreatedAt { get; set; }
    public string WebUrl { get; set; }
    public string Path { get; set; }
    public string? DisplayPath { get; set; }
    public string? ParentItemId { get; set; }
    public bool IsReadOnly { get; set; }
    public string? ReferenceNumber { get; set; }
}
