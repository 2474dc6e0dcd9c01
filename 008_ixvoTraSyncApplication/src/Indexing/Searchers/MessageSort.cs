using ixvoTra.Sync.Shared.Indexing;
using Lucene.Net.Search;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

/// <summary>
/// Chooses the order of message hits: an explicit sort field wins, browsing and unfiltered
/// listings show the newest first, and text searches rank by relevance.
/// </summary>
internal static class MessageSort
{
    private const string SentOnFieldName = "sent_on";
    private const string ScoreSortFieldName = "score";

    public static Sort? CreateSort(string? sortField, SortOrder sortOrder, bool hasFilters, bool isBrowseQuery)
    {
        var isOrdered = !string.IsNullOrWhiteSpace(sortField) && sortOrder != SortOrder.None;

        if (isOrdered && sortField != ScoreSortFieldName)
        {
            return new Sort(new SortField(sortField, SortFieldType.INT64, sortOrder == SortOrder.Desc));
        }

        // Without text every hit scores alike, so "score" gives way to the newest first here.
        if (isBrowseQuery || !hasFilters)
        {
            return new Sort(new SortField(SentOnFieldName, SortFieldType.INT64, true));
        }

        // Relevance, which Lucene ranks highest first; "score" ascending reverses it.
        return isOrdered && sortOrder == SortOrder.Asc
            ? new Sort(new SortField(null, SortFieldType.SCORE, true))
            : null;
    }
}
