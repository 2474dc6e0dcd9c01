namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A folder found by a destination search.
/// </summary>
public class SearchResultDto
{
    public Guid StorageId { get; set; }

    public string Path { get; set; }

    public string ItemId { get; set; }

    public string WebUrl { get; set; }

    public bool IsReadOnly { get; set; }

    public DateTime ScanTime { get; set; }
}
