/*
 * Carries the id of a site group that a permission targets.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    public class SharePointSiteGroup
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
