using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    /// <summary>
    /// The related resources of an item; each is present only where the route gives it.
    /// </summary>
    public class AutodeskRelationships
    {
        [JsonPropertyName("parent")]
        public AutodeskResponse<AutodeskItem>? Parent { get; set; }

        [JsonPropertyName("target")]
        public AutodeskResponse<AutodeskItem>? Target { get; set; }

        [JsonPropertyName("tip")]
        public AutodeskResponse<AutodeskItem>? Tip { get; set; }

        [JsonPropertyName("storage")]
        public AutodeskStorage? Storage { get; set; }

        [JsonPropertyName("item")]
        public AutodeskRelationshipsItem? Item { get; set; }

        [JsonPropertyName("rootFolder")]
        public AutodeskRelationshipsItem? RootFolder { get; set; }
    }
}
