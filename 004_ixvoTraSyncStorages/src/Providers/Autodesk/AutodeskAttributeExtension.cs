/*
 * The extension block inside an Autodesk resource's attributes: its type, version and nested data,
 * each null when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskAttributeExtension
    {
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("data")]
        public AutodeskAttributeExtensionData? Data { get; set; }
    }
}
