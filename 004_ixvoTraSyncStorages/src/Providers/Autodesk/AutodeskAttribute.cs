/*
 * Attributes of an Autodesk resource, read from replies and also sent in the storage-object
 * request body; each field stays null when absent.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskAttribute
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("createTime")]
        public DateTime? CreateTime { get; set; }

        /// <summary>
        /// Nested block with its own type, version and data.
        /// </summary>
        [JsonPropertyName("extension")]
        public AutodeskAttributeExtension? Extension { get; set; }
    }
}
