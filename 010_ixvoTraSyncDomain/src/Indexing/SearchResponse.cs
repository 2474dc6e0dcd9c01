/*
 * One page of typed search hits plus an optional cursor string.
 */
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class SearchResponse<TResponseItem>
    where TResponseItem : SearchResponseItem
{
    public List<TResponseItem> Items { get; set; } = [];

    public string? NextCursor { get; set; }
}
