/*
 * Deserializes one entry of the file-system listing with System.Text.Json; a folder's Folders and
 * Files hold its direct children as entries of this same type, so a caller walks deeper levels by
 * recursing through them.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    /// <summary>
    /// A file-system entry of the fs routes: a folder with its direct folders and files, or a file.
    /// </summary>
    public class EgnyteItem
    {
        #region Properties
        [JsonPropertyName("name")]
        public string Name
        {
            get; set;
        }

        [JsonPropertyName("path")]
        public string Path
        {
            get; set;
        }

        [JsonPropertyName("folder_id")]
        public string FolderId
        {
            get; set;
        }

        [JsonPropertyName("is_folder")]
        public bool IsFolder
        {
            get; set;
        }

        [JsonPropertyName("uploaded")]
        public long Uploaded
        {
            get; set;
        }

        /// <summary>
        /// When the reply omits this key, the empty default stays, so callers can enumerate it
        /// without a null check; this also holds for Files below.
        /// </summary>
        [JsonPropertyName("folders")]
        public IEnumerable<EgnyteItem> Folders
        {
            get; set;
        } = [];

        [JsonPropertyName("files")]
        public IEnumerable<EgnyteItem> Files
        {
            get; set;
        } = [];
        #endregion
    }
}
