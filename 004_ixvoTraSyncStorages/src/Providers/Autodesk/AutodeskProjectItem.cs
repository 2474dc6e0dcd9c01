using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    /// <summary>
    /// A project of the admin API; its id comes without the hub prefix.
    /// </summary>
    public class AutodeskProjectItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("jobNumber")]
        public string? JobNumber { get; set; }

        [JsonPropertyName("status")]
        public AutodeskProjectStatus? Status { get; set; }
    }
}
