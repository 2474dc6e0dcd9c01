/*
 * Selects a storage to search, with an IgnoreAcl flag and an optional sync instance id.
 */
using System;

namespace ixvoTra.Sync.Domain.Indexing;

public class StorageSearchScopeInput
{
    public Guid StorageId { get; set; }
    public bool IgnoreAcl { get; set; }
    public Guid? SyncInstanceId { get; set; }
}
