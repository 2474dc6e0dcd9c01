/*
 * Holds a message search as the hub sends it: storage scopes, free text, per-field term arrays, a
 * date range, an attachments filter, the sort choice and paging.
 */
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Indexing;

namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A message search as the hub sends it; the filter arrays default to empty, never null.
/// </summary>
public class SearchMessagesQueryDto
{
    public List<StorageSearchScopeInput> StorageSearchScopes { get; set; } = [];

    public string? Path { get; set; }

    public string? Text { get; set; }

    public string[] Content { get; set; } = [];

    public string[] Subject { get; set; } = [];

    public string[] Recipients { get; set; } = [];

    public string[] Attachments { get; set; } = [];

    public string[] Sender { get; set; } = [];

    public string[] RelatedMessageIds { get; set; } = [];

    public bool WideNarrow { get; set; }

    public DateTime? FromDate { get; set; }

    public DateTime? ToDate { get; set; }

    public bool OnlyWithAttachments { get; set; }

    public string? SortField { get; set; }

    public SortOrder SortOrder { get; set; }

    /// <summary>
    /// Page size used when the sender leaves it out.
    /// </summary>
    public int TopCount { get; set; } = 50;

    /// <summary>
    /// Left null for a first page; SearchMessageResponse carries a NextCursor to continue from.
    /// </summary>
    public string? NextCursor { get; set; }
}
