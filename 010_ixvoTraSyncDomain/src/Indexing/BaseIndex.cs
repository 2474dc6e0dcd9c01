/*
 * Shared base for index documents that holds path, storage id, item id, scan time and an access
 * list, and defines the stored field names for them. StorageId and ItemId are fixed at
 * construction, and nothing here reassigns Path; only ScanTime and, through SetAcl, Acl can
 * change.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public abstract class BaseIndex
{
    public const string PathFieldName = "path";
    public const string StorageIdFieldName = "storage_id";
    public const string ScanTimeFieldName = "scan_time";
    public const string ItemIdAsJsonFieldName = "item_id_as_json";
    public const string AclName = "accessible_for_users";

    protected BaseIndex(string path, Guid storageId, string itemId, IReadOnlyList<string> acl)
    {
        Path = path;
        StorageId = storageId;
        ItemId = itemId;
        Acl = acl;
    }

    public string Path { get; private set; }
    public Guid StorageId { get; }
    public long ScanTime { get; set; }
    public string ItemId { get; }
    public IReadOnlyList<string> Acl { get; private set; }

    public void SetAcl(IReadOnlyList<string> acl)
    {
        Acl = acl;
    }
}
