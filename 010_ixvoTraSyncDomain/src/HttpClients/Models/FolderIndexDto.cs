/*
 * Plain shape for one indexed folder: storage id and type, item id, path, name and web URL, all
 * required in every object initializer.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class FolderIndexDto
{
    public required Guid StorageId { get; set; }
    public required StorageType StorageType { get; set; }
    public required string ItemId { get; set; }
    public required string Path { get; set; }
    public required string Name { get; set; }
    public required string WebUrl { get; set; }
}
