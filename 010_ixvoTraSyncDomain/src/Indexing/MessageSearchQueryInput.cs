/*
 * Message search request with a path, storage scopes, per-field term arrays, free text, a date
 * range, sorting, a result limit, a paging cursor and flags. HasFilters and HasLocationFilters
 * report whether any criterion, or a location criterion, was given.
 */
using System;
using System.Collections.Generic;
using ixvoTra.Sync.Shared.Indexing;

namespace ixvoTra.Sync.Domain.Indexing;

public class MessageSearchQueryInput
{
    public string? Path { get; set; }
    public List<StorageSearchScopeInput> StorageSearchScopes { get; set; } = [];
    public string[] Content { get; set; } = Array.Empty<string>();
    public string[] Subject { get; set; } = Array.Empty<string>();
    public string[] Sender { get; set; } = Array.Empty<string>();
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public string[] Attachments { get; set; } = Array.Empty<string>();
    public string[] RelatedMessageIds { get; set; } = Array.Empty<string>();
    public string? Text { get; set; }
    public int TopCount { get; set; } = 50;
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? SortField { get; set; }
    public SortOrder SortOrder { get; set; }
    public bool WideNarrow { get; set; }
    public bool OnlyWithAttachments { get; set; }
    public string? NextCursor { get; set; }

    /// <summary>
    /// True when any term array is non-empty, Text or Path has non-whitespace content, or
    /// OnlyWithAttachments is set. Dates, sorting, TopCount, WideNarrow, NextCursor and scopes
    /// don't count, so a request with only FromDate set returns false.
    /// </summary>
    public bool HasFilters()
    {
        return Content.Length > 0 ||
               Attachments.Length > 0 ||
               Recipients.Length > 0 ||
               Subject.Length > 0 ||
               Sender.Length > 0 ||
               !string.IsNullOrWhiteSpace(Text) ||
               !string.IsNullOrWhiteSpace(Path) ||
               OnlyWithAttachments ||
               RelatedMessageIds.Length > 0;
    }
    /// <summary>
    /// A path that is only whitespace counts as no path.
    /// </summary>
    public bool HasLocationFilters()
    {
       return !string.IsNullOrWhiteSpace(Path);
    }
}
