/*
 * Carries the id of a group that a permission targets.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    public class SharePointGroup
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
