using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Extensions;

public static class SearchResultExtensions
{
    /// <summary>
    /// Copies these fields one to one; any other field of the item is left out.
    /// </summary>
    public static SearchResultDto ToResultDto(this FolderSearchResponseItem item)
    {
        return new SearchResultDto
        {
            StorageId = item.StorageId,
            Path = item.Path,
            ItemId = item.ItemId,
            WebUrl = item.WebUrl,
            IsReadOnly = item.IsReadOnly,
            ScanTime = item.ScanTime
        };
    }
}
