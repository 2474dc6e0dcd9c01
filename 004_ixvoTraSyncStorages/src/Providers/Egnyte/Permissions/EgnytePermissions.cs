/*
 * Splits an Egnyte permissions reply into userPerms and groupPerms maps, each string-keyed to
 * effective permissions.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte.Permissions
{
    public class EgnytePermissions
    {
        [JsonPropertyName("userPerms")]
        public EgnyteUserPermissions? UserPermissions { get; set; }

        [JsonPropertyName("groupPerms")]
        public EgnyteGroupPermissions? GroupPermissions { get; set; }
    }
}
