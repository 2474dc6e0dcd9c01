/*
 * Holds the upload key and target URLs returned for an S3 upload, and a single-URL wrapper.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskS3Url
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }
    }

    public class AutodeskS3Upload
    {
        [JsonPropertyName("uploadKey")]
        public string? UploadKey { get; set; }

        [JsonPropertyName("urls")]
        public IEnumerable<string> Urls { get; set; } = [];

        /// <summary>
        /// Uses only the first URL; throws InvalidOperationException when Urls is empty, and
        /// UriFormatException when that URL is malformed.
        /// </summary>
        public Uri GetUrl() => new(Urls.First());
    }
}
