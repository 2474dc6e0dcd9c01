/*
 * Generic envelopes for Autodesk JSON replies: one data object, the same plus an included list of
 * AutodeskItem, a data array with links, or a results array with pagination.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskPagination
    {
        [JsonPropertyName("nextUrl")]
        public string? NextUrl { get; set; }
    }

    public class AutodeskResponse<T>
    {
        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    public class AutodeskResponseIncluded<T> : AutodeskResponse<T>
    {
        [JsonPropertyName("included")]
        public IEnumerable<AutodeskItem> Included { get; set; } = [];
    }

    public class AutodeskResponseArray<T>
    {
        [JsonPropertyName("links")]
        public AutodeskLinks? Links { get; set; }

        [JsonPropertyName("data")]
        public IEnumerable<T>? Data { get; set; }
    }

    public class AutodeskResultsResponse<T>
    {
        [JsonPropertyName("pagination")]
        public AutodeskPagination? Pagination { get; set; }

        [JsonPropertyName("results")]
        public IEnumerable<T>? Results { get; set; }
    }
}
