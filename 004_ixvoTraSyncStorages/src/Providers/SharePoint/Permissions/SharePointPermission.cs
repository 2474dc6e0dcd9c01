/*
 * Describes one permission with its roles and the identities it is granted to. The newer "V2"
 * fields and the legacy fields are mapped separately, so callers can fall back to the legacy
 * fields when the V2 fields are missing.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    public class SharePointPermission
    {
        [JsonPropertyName("grantedToIdentitiesV2")]
        public SharePointGrantedToIdentitiesCollection GrantedToIdentities { get; set; }

        [JsonPropertyName("grantedToV2")]
        public SharePointGrantedTo GrantedTo { get; set; }

        [JsonPropertyName("grantedTo")]
        public SharePointGrantedTo? LegacyGrantedTo { get; set; }

        [JsonPropertyName("grantedToIdentities")]
        public SharePointGrantedToIdentitiesCollection? LegacyGrantedToIdentities { get; set; }

        [JsonPropertyName("roles")]
        public List<string> Roles { get; set; }
    }
}
