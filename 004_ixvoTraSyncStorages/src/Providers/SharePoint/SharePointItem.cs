/*
 * One shape serves sites and drive items alike; the provider reads only the fields that fit what
 * it asked for.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    /// <summary>
    /// A drive item or a site; a non-null Folder marks a folder.
    /// </summary>
    public class SharePointItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Sites give a title; the provider shows it as the site name, falling back to Name when
        /// blank.
        /// </summary>
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("webUrl")]
        public string? WebUrl { get; set; }

        [JsonPropertyName("createdDateTime")]
        public DateTime? CreatedDateTime { get; set; }

        /// <summary>
        /// Only presence counts: non-null makes the mapped entry a directory the walk descends
        /// into.
        /// </summary>
        [JsonPropertyName("folder")]
        public SharePointFolderAspect? Folder { get; set; }

        [JsonPropertyName("parentReference")]
        public SharePointParentReference? ParentReference { get; set; }

        [JsonPropertyName("listItem")]
        public SharePointListItem? ListItem { get; set; }

        /// <summary>
        /// Preferred over WebUrl when a download URL is asked for.
        /// </summary>
        [JsonPropertyName("@content.downloadUrl")]
        public string? DownloadUrl { get; set; }
    }
}
