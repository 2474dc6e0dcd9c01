using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    /// <summary>
    /// User or site user identity inside a permission grantee.
    /// </summary>
    public class SharePointUser
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("loginName")]
        public string? LoginName { get; set; }
    }
}
