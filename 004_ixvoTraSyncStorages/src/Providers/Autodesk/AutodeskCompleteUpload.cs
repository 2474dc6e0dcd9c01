/*
 * Request body with a single uploadKey field, set once through the primary constructor.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskCompleteUpload(string uploadKey)
    {
        [JsonPropertyName("uploadKey")]
        public string UploadKey { get; set; } = uploadKey;
    }
}
