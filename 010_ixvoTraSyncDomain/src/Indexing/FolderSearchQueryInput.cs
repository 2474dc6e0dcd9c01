/*
 * Folder search request made of query text, the storage scopes to search and optional extra filter
 * strings.
 */
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class FolderSearchQueryInput
{
    public string Query { get; set; } = string.Empty;
    public List<StorageSearchScopeInput> StorageSearchScopes { get; set; } = [];
    public string[]? AdditionalFilters { get; set; }
}
