/*
 * Names a path, a storage id and an optional item id; Path defaults to empty.
 */
using System;

namespace ixvoTra.Sync.Domain.Hubs;

public class ReindexPathRequest
{
    public string Path { get; set; } = string.Empty;
    public Guid StorageId { get; set; }
    public string? ItemId { get; set; }
}
