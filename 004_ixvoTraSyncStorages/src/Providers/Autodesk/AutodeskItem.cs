using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    /// <summary>
    /// A JSON:API resource of the data and project routes: a hub, project, folder, item or version,
    /// told apart by its type.
    /// </summary>
    public class AutodeskItem
    {
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("attributes")]
        public AutodeskAttribute? Attributes { get; set; }

        [JsonPropertyName("relationships")]
        public AutodeskRelationships? Relationships { get; set; }

        [JsonPropertyName("links")]
        public AutodeskLinks? Links { get; set; }

        /// <summary>
        /// Maps the resource type ("hubs", "projects", "folders", "items", "versions") to the enum,
        /// ignoring case.
        /// </summary>
        public AutodeskItemType MapType()
        {
            return Enum.Parse<AutodeskItemType>(Type ?? string.Empty, true);
        }
    }
}
