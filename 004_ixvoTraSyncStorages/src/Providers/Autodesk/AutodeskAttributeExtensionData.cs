/*
 * Carries the projectType value read from an Autodesk attribute extension JSON payload.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskAttributeExtensionData
    {
        [JsonPropertyName("projectType")]
        public string? ProjectType { get; set; }
    }
}
