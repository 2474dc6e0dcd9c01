/*
 * Holds the identities that one permission grant targets: a user, a site user, a group or a site
 * group. Slots missing from the JSON stay null.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    public class SharePointGrantedTo
    {
        [JsonPropertyName("user")]
        public SharePointUser? User { get; set; }

        [JsonPropertyName("siteUser")]
        public SharePointUser? SiteUser { get; set; }

        [JsonPropertyName("group")]
        public SharePointGroup? Group { get; set; }

        [JsonPropertyName("siteGroup")]
        public SharePointSiteGroup? SiteGroup { get; set; }
    }
}
