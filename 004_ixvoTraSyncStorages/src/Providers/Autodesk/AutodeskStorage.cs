/*
 * Wraps the data element of an Autodesk storage reply.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskStorage
    {
        [JsonPropertyName("data")]
        public AutodeskData? Data { get; set; }
    }
}
