/*
 * Data for one scanned location item, plus display properties that turn blank or missing values
 * into "-".
 */
namespace ixvoTra.Sync.UI.Model;

public class LocationItemModel
{
    public string ItemId { get; set; } = string.Empty;
    public string? Path { get; set; }
    public Guid StorageId { get; set; }
    /// <summary>
    /// Defaults to an empty array, so code reading it never gets null unless null is assigned.
    /// </summary>
    public IReadOnlyList<string> Acl { get; set; } = Array.Empty<string>();
    public string? WebUrl { get; set; }
    public DateTime? ScanTime { get; set; }

    public string DisplayPath => !string.IsNullOrWhiteSpace(Path) ? Path : "-";

    public string DisplayStorageId =>
        !string.IsNullOrWhiteSpace(StorageId.ToString()) ? StorageId.ToString() : "-";

    public string DisplayItemId => !string.IsNullOrWhiteSpace(ItemId) ? ItemId : "-";

    public string DisplayWebUrl => !string.IsNullOrWhiteSpace(WebUrl) ? WebUrl : "-";

    /// <summary>
    /// Formatted with the current culture, in local time.
    /// </summary>
    public string DisplayScanTime => ScanTime is null
        ? "-"
        : ScanTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
