using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A destination search: Query, or Subject when Query is empty, in the given storages.
/// </summary>
public class SearchResultQuery
{
    public List<StorageSearchScopeInput> StorageSearchScopes { get; set; } = [];

    public string? Subject { get; set; }

    public string? Query { get; set; }

    public string[]? Filters { get; set; }
}
