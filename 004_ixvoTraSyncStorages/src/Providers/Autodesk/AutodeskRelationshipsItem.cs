/*
 * Wraps the data element of a relationship entry in an Autodesk response.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskRelationshipsItem
    {
        [JsonPropertyName("data")]
        public AutodeskData? Data { get; set; }
    }
}
