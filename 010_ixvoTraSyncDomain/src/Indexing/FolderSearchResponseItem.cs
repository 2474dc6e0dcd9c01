/*
 * Folder search hit that adds a scan time and a read-only flag to the base hit fields; every value
 * is set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class FolderSearchResponseItem : SearchResponseItem
{
    public FolderSearchResponseItem(
        Guid storageId,
        string path,
        string itemId,
        string webUrl,
        DateTime scanTime,
        IReadOnlyList<string> acl,
        bool isReadOnly) : base(storageId, path, itemId, webUrl, acl)
    {
        ScanTime = scanTime;
        IsReadOnly = isReadOnly;
    }

    public DateTime ScanTime { get; }

    public bool IsReadOnly { get; }
}
