using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    /// <summary>
    /// Body of the storage-object request: the object's name and the folder it goes into.
    /// </summary>
    public class AutodeskCreateStorageObject
    {
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("attributes")]
        public AutodeskAttribute? Attributes { get; set; }

        [JsonPropertyName("relationships")]
        public AutodeskRelationships? RelationShips { get; set; }
    }
}
