/*
 * Base search hit with storage id, path, item id, web URL and access list, all set once by the
 * constructor and read-only afterwards.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class SearchResponseItem
{
    public SearchResponseItem(Guid storageId, string path, string itemId, string webUrl, IReadOnlyList<string> acl)
    {
        Path = path;
        StorageId = storageId;
        ItemId = itemId;
        WebUrl = webUrl;
        Acl = acl;
    }

    public string Path { get; }
    public Guid StorageId { get; }
    public string ItemId { get; }
    public string WebUrl { get; }
    public IReadOnlyList<string> Acl { get; }
}
