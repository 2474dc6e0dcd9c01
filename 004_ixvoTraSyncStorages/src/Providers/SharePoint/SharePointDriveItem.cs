/*
 * Drive as the Graph drive routes return it; the provider uses its id to address items, and its
 * name and web URL to build display paths.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    /// <summary>
    /// A drive (document library).
    /// </summary>
    public class SharePointDriveItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("webUrl")]
        public string? WebUrl { get; set; }

        /// <summary>
        /// The provider stores its ticks, or 0 when null.
        /// </summary>
        [JsonPropertyName("createdDateTime")]
        public DateTime? CreatedDateTime { get; set; }
    }
}
