/*
 * Maps an Autodesk user from JSON. RoleIds starts as an empty list, so a missing roleIds property
 * yields no roles instead of null.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Autodesk;

public class AutodeskUser
{
    [JsonPropertyName("autodeskId")]
    public string? AutodeskId { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("companyId")]
    public Guid? CompanyId { get; set; }

    [JsonPropertyName("roleIds")]
    public List<Guid> RoleIds { get; set; } = [];
}
